namespace CALNOREN.Interlink
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Windows.Input;
    using System.Threading;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Windows;

    /// <summary>
    /// UploadFileDialog, ChildWindow for uploading multiple files.
    /// </summary>
    public sealed class UploadFileDialog : ChildWindow
    {
        /// <summary>
        /// Default upload handler key.
        ///   I.e., assumes the Configuration > HttpHandlers > Key = UploadHandler
        /// Used if one of the methods being called without first setting this value.
        /// </summary>
        public const string DefaultHandlerKey = "UploadHandler";

        /// <summary>
        /// Default handler uri name
        /// </summary>
        public const string DefaultUploadUri = "/FileUpload.ashx";

        /// <summary>
        /// Occurs when all files are successfully uploaded.
        /// </summary>
        public event EventHandler<UploadCompletedEventArgs> Completed;

        void OnCompleted(int completedCount)
        {
            // The handler is copied before the null check, so an unsubscribe in between cannot
            // cause a null call.
            EventHandler<UploadCompletedEventArgs> handler = Completed;
            if (null != handler)
            {
                handler(this, new UploadCompletedEventArgs(completedCount));
            }
        }

        /// <summary>
        /// Occurs when one file is successfully uploaded.
        /// </summary>
        public event EventHandler<FileUploadCompletedEventArgs> FileUploaded;

        internal void OnFileUploaded(string fileName, string result)
        {
            // FileUploaded may be raised from upload threads, so raising it is moved onto the UI
            // thread, which means subscribers always run there.
            if (Dispatcher.CheckAccess())
            {
                var handler = FileUploaded;
                if (handler != null)
                {
                    handler(this, new FileUploadCompletedEventArgs(fileName, result));
                }
            } else {
                Dispatcher.BeginInvoke(() => OnFileUploaded(fileName, result));
            }
        }

        /// <summary>
        /// Constructor for UploadFileDialog.
        /// <remarks>Uses DefaultGetMetadataCallback, DefaultUploadUri and DefaultHandlerKey.</remarks>
        /// </summary>
        public UploadFileDialog()
            : this(DefaultGetMetadataCallback)
        {
        }

        /// <summary>
        /// Constructor for UploadFileDialog with a custom GetMetadata callback.
        /// <remarks>Uses DefaultUploadUri and DefaultHandlerKey.</remarks>
        /// </summary>
        /// <param name="getMetadataCallback">Callback function that returns the metadata (string.Empty or null if not applicable) that should be transferred to the handler.</param>
        public UploadFileDialog(Func<UploadFileViewModel, string> getMetadataCallback)
            : this(getMetadataCallback, string.Empty, DefaultHandlerKey)
        {
        }

        /// <summary>
        /// Constructor for UploadFileDialog with a custom GetMetadata callback and folderName.
        /// <remarks>Uses DefaultUploadUri and DefaultHandlerKey.</remarks>
        /// </summary>
        /// <param name="getMetadataCallback">Callback function that returns the metadata (string.Empty or null if not applicable) that should be transferred to the handler.</param>
        /// <param name="folderName">When uploading multiple files, the folder that should be created to relocate the files. If specified as string.Empty or null the folder will be given a random name.</param>
        public UploadFileDialog(Func<UploadFileViewModel, string> getMetadataCallback, string folderName)
            : this(getMetadataCallback, folderName, DefaultHandlerKey)
        {
        }

        /// <summary>
        /// Constructor for UploadFileDialog with a custom GetMetadata callback and folderName.
        /// <remarks>Uses DefaultUploadUri and DefaultHandlerKey.</remarks>
        /// </summary>
        /// <param name="getMetadataCallback">Callback function that returns the metadata (string.Empty or null if not applicable) that should be transferred to the handler.</param>
        /// <param name="folderName">When uploading multiple files, the folder that should be created to relocate the files. If specified as string.Empty or null the folder will be given a random name.</param>
        /// <param name="handlerKey">The Configuration > HttpHandlers > Key uploading function to execute, defaults to UploadHandler.</param>
        public UploadFileDialog(Func<UploadFileViewModel, string> getMetadataCallback, string folderName, string handlerKey)
        {
            DefaultStyleKey = typeof(UploadFileDialog);

            viewModel = new UploadFileDialogViewModel(this);
            viewModel.GetMetadata = getMetadataCallback ?? DefaultGetMetadataCallback;

            if (!string.IsNullOrEmpty(folderName))
            {
                FolderName = folderName;
            }
            HandlerKey = string.IsNullOrEmpty(handlerKey) ? DefaultHandlerKey : handlerKey;

            viewModel.PropertyChanged += viewModel_PropertyChanged;

            DataContext = viewModel;
            this.Title = "CALNOREN Interlink - File Upload";

            this.Loaded += (s, e) =>
                {
                    // when the dialog is initially loaded, this handles adding files that were passed to Show
                    if ((null != preloadFiles) && (!this.AddFiles(preloadFiles)) && AutoClose)
                    {
                        this.Close();
                    }
                };

            this.KeyUp += (s, args) =>
                {
                    // if ESC is keyed it should closed the window
                    if (args.Key == Key.Escape)
                    {
                        args.Handled = true;
                        this.Close();
                    } else if ((args.Key == Key.Z) && (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
                    {
                        // this toggles if the dialog writes a log or not
                        args.Handled = true;
                        // Ctrl+Shift+Z turns debug logging on or off. While it is on,
                        // right-clicking the file count opens the selected file's debug message.
                        viewModel.IsDebugWriting = !viewModel.IsDebugWriting;
                        // This just changes the background so it is more visible that the log was set to write. No real need for this.
                        if (viewModel.IsDebugWriting)
                        {
                            this.FileList.Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
                        }
                        else
                        {
                            this.FileList.Background = new SolidColorBrush(Colors.White);
                        }
                    }
                };

            // trap mouse right button down to prevent the "My Silverlight app" default from popping up
            this.MouseRightButtonDown += (s, args) =>
                 {
                     args.Handled = true;
                 };

            // The default handler can allow an overwrite only when AllowFileOverwrite is true and
            // the user presses OK. In every other case it returns false.
            FileAlreadyExistsHandler = (fileName) =>
            {
                if (AllowFileOverwrite)
                {
                    var result = MessageBox.Show("The requested file [ " + fileName + " ] already exists; overwrite?", "File Exists", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.OK)
                    {
                        return true;
                    }
                }
                return false;
            };
            
            // loads the visual tree template assigning the custom members.
            ApplyTemplate();
        }

        /// <summary>
        /// Background color of the dialog.
        /// </summary>
        public new SolidColorBrush Background
        {
            get { return (SolidColorBrush)GetValue(Control.BackgroundProperty); }
            set
            {
                SetValue(Control.BackgroundProperty, value);
                // Setting Background here only recolors the background with the focused alpha,
                // even when the window is not focused.
                SetBackground(true);
            }
        }

        /// <summary>
        /// Maximum number of concurrent uploads (used only with HTTP handlers).
        /// </summary>
        public static readonly DependencyProperty MaxConcurrentUploadsProperty =
            DependencyProperty.Register("MaxConcurrentUploads", typeof(int), typeof(UploadFileDialog), new PropertyMetadata(2));

        /// <summary>
        /// Maximum number of concurrent uploads (used only with HTTP handlers).
        /// </summary>
        public int MaxConcurrentUploads
        {
            get { return (int)GetValue(MaxConcurrentUploadsProperty); }
            set
            {
                SetValue(MaxConcurrentUploadsProperty, value);
            }
        }

        /// <summary>
        /// Maximum file size allowed. Enforced for in-browser upload.
        /// </summary>
        public static readonly DependencyProperty MaxFileSizeKBProperty =
            DependencyProperty.Register("MaxFileSizeKB", typeof(int), typeof(UploadFileDialog), new PropertyMetadata(int.MaxValue));

        /// <summary>
        /// Maximum file size allowed in Kb. Enforced for in-browser upload.
        /// </summary>
        public int MaxFileSizeKB
        {
            get { return (int)GetValue(MaxFileSizeKBProperty); }
            set
            {
                SetValue(MaxFileSizeKBProperty, value);
            }
        }

        /// <summary>
        /// File extensions not allowed to be uploaded.
        /// </summary>
        public static readonly DependencyProperty ExcludeFileExtensionProperty =
            DependencyProperty.Register("ExcludeFileExtension", typeof(string), typeof(UploadFileDialog), new PropertyMetadata(".exe|.mdb|.mde|.accdb|.accde"));

        /// <summary>
        /// File extensions not allowed to be uploaded.  Strings separated by pipes (|).
        /// </summary>
        public string ExcludeFileExtension
        {
            get { return (string)GetValue(ExcludeFileExtensionProperty); }
            set
            {
                SetValue(ExcludeFileExtensionProperty, value);
            }
        }

        /// <summary>
        /// Defines the filters in the OpenFileDialog.
        /// </summary>
        public static readonly DependencyProperty FiltersProperty =
            DependencyProperty.Register("Filters", typeof(string), typeof(UploadFileDialog), new PropertyMetadata("All Files (*.*)|*.*"));

        /// <summary>
        /// Dialog comment.
        /// </summary>
        public static readonly DependencyProperty CommentProperty =
            DependencyProperty.Register("Comment", typeof(string), typeof(UploadFileDialog), new PropertyMetadata("The following files will be uploaded."));

        /// <summary>
        /// When uploading multiple files, the folder that should be created to relocate the files.
        ///   If specified as string.Empty or null the folder will be given a random name.
        /// </summary>
        public static readonly DependencyProperty FolderNameProperty =
            DependencyProperty.Register("FolderName", typeof(string), typeof(UploadFileDialog), new PropertyMetadata("Upload Folder"));

        /// <summary>
        /// Defines the filters in the OpenFileDialog.
        /// </summary>
        public string Filters
        {
            get { return (string)GetValue(FiltersProperty); }
            set
            {
                SetValue(FiltersProperty, value);
            }
        }

        /// <summary>
        /// Dialog's comment.
        /// </summary>
        public string Comment
        {
            get { return (string)GetValue(CommentProperty); }
            set 
            {
                if (string.IsNullOrEmpty(value))
                {
                    value = "The following files will be uploaded.";
                }
                SetValue(CommentProperty, value);
            }
        }

        /// <summary>
        /// When uploading multiple files, the folder that should be created to relocate the files.
        ///   If specified as string.Empty or null the folder will be given a random name.
        /// </summary>
        public string FolderName
        {
            get { return (string)GetValue(FolderNameProperty); }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    // An empty folder name is replaced with "Upload Folder", so this property
                    // never holds an empty value.
                    value = "Upload Folder";
                }
                SetValue(FolderNameProperty, value);
            }
        }        

        private bool _allowNewUpload = true;
        /// <summary>
        /// When a file has been uploaded this indicates if another set of files can be uploaded within the dialog or should the dialog close.
        /// </summary>
        public bool AllowNewUpload
        {
            get
            {
                return _allowNewUpload;
            }
            set
            {
                _allowNewUpload = value;
            }
        }

        /// <summary>
        /// True, allows overwrites of the file if it exists.
        /// </summary>
        public static readonly DependencyProperty AllowFileOverwriteProperty =
            DependencyProperty.Register("AllowFileOverwrite", typeof(bool), typeof(UploadFileDialog), new PropertyMetadata(false));

        /// <summary>
        /// True, allows overwrites of the file if it exists.
        /// </summary>
        public bool AllowFileOverwrite
        {
            get { return (bool)GetValue(AllowFileOverwriteProperty); }
            set
            {
                SetValue(AllowFileOverwriteProperty, value);
            }
        }

        /// <summary>
        /// Defines the function that is called if the file already exists, this can override the function to present a new dialog for filename changes.
        /// </summary>
        public Func<string, bool> FileAlreadyExistsHandler { get; set; }

        /// <summary>
        /// Default behavior is to always upload after file(s) have been selected.
        /// </summary>
        public bool AutoUpload { get; set; }

        /// <summary>
        /// Default behavior is to display no message upon successful completion
        /// </summary>
        public bool AutoClose { get; set; }

        /// <summary>
        /// Text to display when file list is empty or during load.
        /// </summary>
        public static readonly DependencyProperty NoFilesTextProperty =
            DependencyProperty.Register("NoFilesText", typeof(string), typeof(UploadFileDialog), new PropertyMetadata(Strings.UploadFileDialog_NoFilesText));

        /// <summary>
        /// Text to display when file list is empty or during load.
        /// </summary>
        public string NoFilesText
        {
            get { return (string)GetValue(NoFilesTextProperty); }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    value = Strings.UploadFileDialog_NoFilesText;
                }
                SetValue(NoFilesTextProperty, value);
            }
        }

        /// <summary>
        /// Allow the user to select multiple files for upload.
        /// </summary>
        public static readonly DependencyProperty AllowMultiselectProperty =
            DependencyProperty.Register("AllowMultiselect", typeof(bool), typeof(UploadFileDialog), new PropertyMetadata(true));

        /// <summary>
        /// Allow the user to select multiple files for upload.
        /// </summary>
        public bool AllowMultiselect
        {
            get { return (bool)GetValue(AllowMultiselectProperty); }
            set
            {
                SetValue(AllowMultiselectProperty, value);
            }
        }

        /// <summary>
        /// URL Endpoint for file upload.
        /// </summary>
        public string UploadUri
        {
            get
            {
                if (null == viewModel.UploadUri)
                {
                    return DefaultUploadUri;
                }
                // The getter returns the resolved absolute URI, which may differ from the string
                // that was set.
                return viewModel.UploadUri.ToString();
            }
            set
            {
                // Empty or null values are rejected by throwing NullReferenceException rather than
                // ArgumentException, so callers that catch only ArgumentException will not catch
                // this.
                if (string.IsNullOrEmpty(value)) 
                {  
                    throw new System.NullReferenceException("Cannot set the upload Uri to null or an empty string.");
                }
                Uri resolvedUri = null;
                try
                {
                    resolvedUri = FileQuery.ResolveUrl(value);
                    // _uploadUri is stored only after ResolveUrl succeeds. On failure the user
                    // sees a message and both the old view-model URI and _uploadUri stay as they
                    // were.
                    _uploadUri = value;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Upload", MessageBoxButton.OK);
                    return;
                }
                viewModel.UploadUri = resolvedUri;
            }
        }

        /// <summary>
        /// State of the file upload process.
        /// </summary>
        public UploadState State
        {
            get
            {
                if (null != viewModel)
                {
                    return viewModel.State;
                }
                return UploadState.NotStarted;
            }
        }

        /// <summary>
        /// Name defined in the http/handler key that represents the file upload handler.
        /// </summary>
        public string HandlerKey
        {
            get { return viewModel.HandlerKey; }
            private set
            {
                viewModel.HandlerKey = value;
            }
        }

        /// <summary>
        /// If set this function is called when a one of the uploaded files is double clicked on.
        /// </summary>
        public Func<UploadFileViewModel, ChildWindow> ViewFileDetail
        {
            get
            {
                return viewModel.ViewFileDetailCallback;
            }
            set
            {
                viewModel.ViewFileDetailCallback = value;
            }
        }

        Image _titleImage;
        internal Image TitleImage
        {
            get
            {
                if (null == _titleImage) 
                {
                    _titleImage = GetTemplateChild("TitleImage") as Image;
                }
                return _titleImage;
            }
        }

        private bool _isTitleImageVisible = true;
        /// <summary>
        /// Gets or sets the TitleImage Visibility.
        /// Default = True
        /// </summary>
        public bool IsTitleImageVisible
        {
            get
            {
                return _isTitleImageVisible;
            }
            set
            {
                _isTitleImageVisible = value;
                if (null != TitleImage)
                {
                    if (!_isTitleImageVisible)
                    {
                        // If the template has not been applied yet, only the field is stored;
                        // FormatTemplate applies it later.
                        TitleImage.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TitleImage.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// 32x32 Image displayed at top-left of the browser.
        /// </summary>
        public static readonly DependencyProperty TitleImageSourceProperty =
            DependencyProperty.Register("TitleImageSource", typeof(BitmapImage), typeof(UploadFileDialog), new PropertyMetadata(ResourceMgr.InterlinkIcon));

        /// <summary>
        /// 32x32 Image displayed at top-left of the browser.
        /// </summary>
        public BitmapImage TitleImageSource
        {
            get { return (BitmapImage)GetValue(TitleImageSourceProperty); }
            set
            {
                SetValue(TitleImageSourceProperty, value);
            }
        }

        /// <summary>
        /// Count of how many uploads completed successfully.
        /// </summary>
        public int UploadedCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Contains all files selected.  A list of UploadFileViewModel
        /// </summary>
        public ReadOnlyCollection<UploadFileViewModel> Files
        {
            get
            {
                // This wraps the live list, not a copy, so later additions and removals show
                // through it.
                return new ReadOnlyCollection<UploadFileViewModel>(viewModel.Files);
            }
        }

        /// <summary>
        /// The currently selected file.
        /// </summary>
        public UploadFileViewModel CurrentFile
        {
            // This uses the FileList template part, so it throws if the template has no FileList.
            get { return FileList.SelectedItem as UploadFileViewModel; }
            set { FileList.SelectedItem = value; }
        }

        /// <summary>
        /// Invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The handlers are detached before the template parts are looked up again, so a second
            // template application does not leave handlers on the old parts or attach them twice.
            UnsubscribeToTemplateEvents();

            base.OnApplyTemplate();

            root = GetTemplateChild("Root") as Grid;
            contentRoot = GetTemplateChild("ContentRoot") as Grid;
            txbFileHeader = GetTemplateChild("txbFileHeader") as TextBlock;
            contentGrid = GetTemplateChild("ContentGrid") as Grid;
            mainBackground = GetTemplateChild("MainBackground") as Border;
            closeButton = GetTemplateChild("CloseButton") as DialogCloseButton;
            FileList = GetTemplateChild("FileList") as ListBox;
            btnBrowse = GetTemplateChild("btnBrowse") as ActionButton;
            btnUpload = GetTemplateChild("btnUpload") as ActionButton;
            btnClearAll = GetTemplateChild("btnClearAll") as ActionButton;
            btnCancel = GetTemplateChild("btnCancel") as ActionButton;
            lblResultsMessage = GetTemplateChild("lblResultsMessage") as TextBlock;
            txtFilesCount = GetTemplateChild("txtFilesCount") as TextBlock;

            E = GetTemplateChild("E") as Thumb;
            S = GetTemplateChild("S") as Thumb;
            W = GetTemplateChild("W") as Thumb;
            N = GetTemplateChild("N") as Thumb;
            SE = GetTemplateChild("SE") as Thumb;
            SW = GetTemplateChild("SW") as Thumb;
            NE = GetTemplateChild("NE") as Thumb;
            NW = GetTemplateChild("NW") as Thumb;

            FormatTemplate();

            SubscribeToTemplateEvents();

            // Applies the current state without animation so that a new template matches the view
            // model at once.
            GotoState(viewModel.State.ToString(), false);
        }

        /// <summary>
        /// Called after the window is opened.
        /// </summary>
        protected override void OnOpened()
        {
            base.OnOpened();

            if (null == FileList)
            {
                return;
            }

            // if files list already has items make sure the first is selected.
            if (FileList.Items.Count > 0)
            {
                FileList.SelectedIndex = 0;
                // When files were added before opening, auto-upload starts only if at least one is
                // ready. Otherwise focus goes to the list.
                if (AutoUpload && viewModel.ReadyCount > 0)
                {
                    BeginUpload();
                }
                else
                {
                    FileList.Focus();
                }
            }
            else
            {
                // With no files, focus and mouse capture go to Cancel.
                btnCancel.Focus();
                btnCancel.CaptureMouse();
            }
        }

        /// <summary>
        /// If the window is in uploads and the user requests to close, this gives them a chance to discontinue the upload.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // In the Completed state the first close attempt is canceled and replaced by setting
            // DialogResult to true. That starts a second close, which passes the "is bool" check,
            // clears the files and really closes, so the window always closes with DialogResult
            // true.
            if (viewModel.State == UploadState.Completed)
            {
                if (DialogResult is bool)
                {
                    viewModel.Files.Clear();
                    base.OnClosing(e);
                }
                else
                {
                    e.Cancel = true;
                    this.DialogResult = true;
                }
            }
            else if (viewModel.State == UploadState.InProgress)
            {
                // Closing during an upload is always canceled here. If the user confirms, the
                // upload is canceled and closeOnCancel makes ShowCompleted set DialogResult to
                // false, which closes the window once the cancel has been processed.
                e.Cancel = true;
                MessageBoxResult result = MessageBox.Show(Strings.CancelUpload_Question, Strings.CancelUpload_Title, MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    closeOnCancel = true;
                    this.Cancel();
                }
            }
            else
            {
                // Files are cleared on every real close, so after the window closes the Files
                // property returns an empty list.
                viewModel.Files.Clear();
                base.OnClosing(e);
            }
        }

        bool closeOnCancel;

        private UploadFileDialogViewModel viewModel;

        List<string> excludedExt = new List<string>();

        static string DefaultGetMetadataCallback(UploadFileViewModel file)
        {
            return string.Empty;
        }

        IEnumerable<FileInfo> preloadFiles;

        /// <summary>
        /// (old form) Launches the Upload dialog.
        /// </summary>
        /// <param name="files">Files to preload when dialog is displayed.</param>
        public void Show(IEnumerable<FileInfo> files)
        {
            preloadFiles = files;
            Show();
        }

        /// <summary>
        /// (2.x) Launches the Upload dialog.
        /// </summary>
        public void BrowseAndShow()
        {
            try
            {
                OpenFileDialog fileBrowser = new OpenFileDialog();
                fileBrowser.Multiselect = AllowMultiselect;
                try
                {
                    // Any error from an invalid filter string falls back to showing all files, so
                    // the picker still opens.
                    if (!string.IsNullOrEmpty(Filters))
                    {
                        fileBrowser.Filter = Filters;
                    }
                    else
                    {
                        fileBrowser.Filter = "All Files (*.*)|*.*";
                    }
                }
                catch ( Exception )
                {
                    fileBrowser.Filter = "All Files (*.*)|*.*";
                }
                if (fileBrowser.ShowDialog() == true)
                {
                    Show(fileBrowser.Files);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// (old form) Launches the Upload dialog.
        /// </summary>
        public new void Show()
        {
            base.Show();
        }

        private void FormatTemplate()
        {
            // Removes the ChildWindow's maximum size so the edge thumbs can grow the dialog past
            // the host's size.
            if (null != root)
            {
                // This removes the limitation imposed by the App host.. :)
                this.MaxHeight = double.PositiveInfinity;
                this.MaxWidth = double.PositiveInfinity;
            }

            // Center the canvas based on the browser size...
            if (null != contentRoot)
            {
                // The dialog is centered using its minimum size, not its real size. For example,
                // an 800x600 host and a 400x300 minimum give left 200 and top 150. Only the top
                // value is rounded.
                Size browserSize = new Size(Application.Current.Host.Content.ActualWidth, Application.Current.Host.Content.ActualHeight);
                double topHeight = Math.Round((browserSize.Height - MinHeight) / 2.0);
                contentRoot.SetValue(Canvas.TopProperty, topHeight);
                double leftWidth = (browserSize.Width - MinWidth) / 2.0;
                contentRoot.SetValue(Canvas.LeftProperty, leftWidth);
            }

            // If they are not set, then the resizing the grid (contentGrid in the code) cannot be constrained as it cannot get at
            //  ActualWidth and ActualHeight...
            if (null != contentGrid)
            {
                // Resizing is limited by the grid's template MinWidth and MinHeight, captured here
                // once when the template is applied.
                minWidth = contentGrid.MinWidth;
                minHeight = contentGrid.MinHeight;
            }

            if (null != FileList)
            {
                FileList.AllowDrop = true;
            }

            if (null != TitleImage)
            {
                if (!this.IsTitleImageVisible)
                {
                    TitleImage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TitleImage.Visibility = Visibility.Visible;
                }
            }

            SetBackground(true);
        }

        private void SubscribeToTemplateEvents()
        {
            if (null != root)
            {
                root.MouseRightButtonDown += Root_MouseRightButtonDown;
            }

            if (null != contentGrid)
            {
                contentGrid.SizeChanged += contentGrid_SizeChanged;
            }

            if (null != txtFilesCount)
            {
                txtFilesCount.MouseRightButtonUp += txtFilesCount_MouseRightButtonUp;
            }

            if (null != FileList)
            {
                FileList.GotFocus += FileList_GotFocus;
                FileList.Drop += FileList_Drop;
                FileList.MouseRightButtonDown += FileList_MouseRightButtonDown;
                FileList.MouseRightButtonUp += FileList_MouseRightButtonUp;
            }

            if (null != btnBrowse)
            {
                btnBrowse.Click += btnBrowse_Click;
            }

            if (null != btnUpload)
            {
                btnUpload.Click += btnUpload_Click;
            }

            if (null != btnClearAll)
            {
                btnClearAll.Click += btnClearAll_Click;
            }

            if (null != btnCancel)
            {
                btnCancel.Click += btnCancel_Click;
            }

            if (null != E)
            {
                E.DragStarted += new DragStartedEventHandler(thbRight_DragStarted);
                E.DragDelta += new DragDeltaEventHandler(thbRight_DragDelta);
            }

            if (null != S)
            {
                S.DragStarted += new DragStartedEventHandler(thbBottom_DragStarted);
                S.DragDelta += new DragDeltaEventHandler(thbBottom_DragDelta);
            }

            if (null != W)
            {
                W.DragStarted += new DragStartedEventHandler(thbLeft_DragStarted);
                W.DragDelta += new DragDeltaEventHandler(thbLeft_DragDelta);
            }

            if (null != N)
            {
                N.DragStarted += new DragStartedEventHandler(thbTop_DragStarted);
                N.DragDelta += new DragDeltaEventHandler(thbTop_DragDelta);
            }

            if (null != SE)
            {
                SE.DragStarted += new DragStartedEventHandler(thbBottomRight_DragStarted);
                SE.DragDelta += new DragDeltaEventHandler(thbBottomRight_DragDelta);
            }

            if (null != SW)
            {
                SW.DragStarted += new DragStartedEventHandler(thbBottomLeft_DragStarted);
                SW.DragDelta += new DragDeltaEventHandler(thbBottomLeft_DragDelta);
            }

            if (null != NE)
            {
                NE.DragStarted += new DragStartedEventHandler(thbTopRight_DragStarted);
                NE.DragDelta += new DragDeltaEventHandler(thbTopRight_DragDelta);
            }

            if (null != NW)
            {
                NW.DragStarted += new DragStartedEventHandler(thbTopLeft_DragStarted);
                NW.DragDelta += new DragDeltaEventHandler(thbTopLeft_DragDelta);
            }

            this.GotFocus += UploadFileDialog_GotFocus;
            this.LostFocus += UploadFileDialog_LostFocus;
        }

        void UnsubscribeToTemplateEvents()
        {
            this.GotFocus -= UploadFileDialog_GotFocus;
            this.LostFocus -= UploadFileDialog_LostFocus;

            if (null != root)
            {
                root.MouseRightButtonDown -= Root_MouseRightButtonDown;
            }

            if (null != contentGrid)
            {
                contentGrid.SizeChanged -= contentGrid_SizeChanged;
            }

            if (null != txtFilesCount)
            {
                txtFilesCount.MouseRightButtonUp -= txtFilesCount_MouseRightButtonUp;
            }

            if (null != FileList)
            {
                FileList.GotFocus -= FileList_GotFocus;
                FileList.Drop -= FileList_Drop;
                FileList.MouseRightButtonDown -= FileList_MouseRightButtonDown;
                FileList.MouseRightButtonUp -= FileList_MouseRightButtonUp;
            }

            if (null != btnBrowse)
            {
                btnBrowse.Click -= btnBrowse_Click;
            }

            if (null != btnUpload)
            {
                btnUpload.Click -= btnUpload_Click;
            }

            if (null != btnClearAll)
            {
                btnClearAll.Click -= btnClearAll_Click;
            }

            if (null != btnCancel)
            {
                btnCancel.Click -= btnCancel_Click;
            }

            if (null != txtFilesCount)
            {
                txtFilesCount.MouseRightButtonUp -= txtFilesCount_MouseRightButtonUp;
            }

            if (null != E)
            {
                // Removing through a new delegate instance works because delegates to the same
                // method on the same target compare equal.
                E.DragStarted -= new DragStartedEventHandler(thbRight_DragStarted);
                E.DragDelta -= new DragDeltaEventHandler(thbRight_DragDelta);
            }

            if (null != S)
            {
                S.DragStarted -= new DragStartedEventHandler(thbBottom_DragStarted);
                S.DragDelta -= new DragDeltaEventHandler(thbBottom_DragDelta);
            }

            if (null != W)
            {
                W.DragStarted -= new DragStartedEventHandler(thbLeft_DragStarted);
                W.DragDelta -= new DragDeltaEventHandler(thbLeft_DragDelta);
            }

            if (null != N)
            {
                N.DragStarted -= new DragStartedEventHandler(thbTop_DragStarted);
                N.DragDelta -= new DragDeltaEventHandler(thbTop_DragDelta);
            }

            if (null != SE)
            {
                SE.DragStarted -= new DragStartedEventHandler(thbBottomRight_DragStarted);
                SE.DragDelta -= new DragDeltaEventHandler(thbBottomRight_DragDelta);
            }

            if (null != SW)
            {
                SW.DragStarted -= new DragStartedEventHandler(thbBottomLeft_DragStarted);
                SW.DragDelta -= new DragDeltaEventHandler(thbBottomLeft_DragDelta);
            }

            if (null != NE)
            {
                NE.DragStarted -= new DragStartedEventHandler(thbTopRight_DragStarted);
                NE.DragDelta -= new DragDeltaEventHandler(thbTopRight_DragDelta);
            }

            if (null != NW)
            {
                NW.DragStarted -= new DragStartedEventHandler(thbTopLeft_DragStarted);
                NW.DragDelta -= new DragDeltaEventHandler(thbTopLeft_DragDelta);
            }
        }

        #region Public Static Methods

        private string _uploadUri;

        /// <summary>
        /// Enables upload a set of files to a default endpoint. (THIS STYLE MAY LIMIT OPTIONS...)
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        /// <param name="handlerKey">Upload Handler Name (defined in the Web.config at Configuration > httpHandlers add key=<handlerKey>).</param>
        public static UploadFileDialog UploadFiles(string uri, IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback, string folderName, string handlerKey)
        {
            // The UploadFiles overloads are the Show overloads with AutoUpload on, 2 concurrent
            // uploads, and AllowNewUpload off.
            return Show(uri, files, getMetadataCallback, folderName, handlerKey, 2, true, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, with options. (THIS STYLE MAY LIMIT OPTIONS...)
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        /// <param name="handlerKey">Upload Handler Name (defined in the Web.config at Configuration > httpHandlers add key=<handlerKey>).</param>
        public static UploadFileDialog Show(string uri, IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback, string folderName, string handlerKey)
        {
            return Show(uri, files, getMetadataCallback, folderName, handlerKey, 2, false, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, with options. (THIS STYLE MAY LIMIT OPTIONS...)
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        /// <param name="handlerKey">Upload Handler Name (defined in the Web.config at Configuration > httpHandlers add key=<handlerKey>).</param>
        public static UploadFileDialog Show(string uri, IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback,
            string folderName, string handlerKey, int maxConcurrent, bool autoUpload, bool allowNewUpload)
        {
            var dialog = new UploadFileDialog(getMetadataCallback, folderName, handlerKey);
            dialog.UploadUri = uri;
            dialog.MaxConcurrentUploads = maxConcurrent;
            dialog.AutoUpload = autoUpload;
            dialog.AllowNewUpload = allowNewUpload;
            dialog.Show(files);
            return dialog;
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, using DefaultHandlerKey.
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        /// <param name="handlerKey">Upload Handler Name (defined in the Web.config at Configuration > httpHandlers add key=<handlerKey>).</param>
        public static UploadFileDialog UploadFiles(IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback, string folderName, string handlerKey)
        {
            return Show(files, getMetadataCallback, folderName, handlerKey, 2, true, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, using DefaultHandlerKey and options.
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        /// <param name="handlerKey">Upload Handler Name (defined in the Web.config at Configuration > httpHandlers add key=<handlerKey>).</param>
        public static UploadFileDialog Show(IEnumerable<FileInfo> files,
            Func<UploadFileViewModel, string> getMetadataCallback, string folderName, string handlerKey)
        {
            return Show(files, getMetadataCallback, folderName, handlerKey, 2, false, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, using DefaultHandlerKey.
        /// </summary>
        public static UploadFileDialog Show(IEnumerable<FileInfo> files,
            Func<UploadFileViewModel, string> getMetadataCallback, string folderName, string handlerKey,
            int maxConcurrent, bool autoUpload, bool allowNewUpload)
        {
            var dialog = new UploadFileDialog(getMetadataCallback, folderName, handlerKey);
            dialog.MaxConcurrentUploads = maxConcurrent;
            dialog.AutoUpload = autoUpload;
            dialog.AllowNewUpload = allowNewUpload;
            dialog.Show(files);
            return dialog;
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, using DefaultHandlerKey.
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        public static UploadFileDialog UploadFiles(IEnumerable<FileInfo> files,
            Func<UploadFileViewModel, string> getMetadataCallback, string folderName)
        {
            return Show(files, getMetadataCallback, folderName, 2, true, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, using DefaultHandlerKey.
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        public static UploadFileDialog Show(IEnumerable<FileInfo> files,
            Func<UploadFileViewModel, string> getMetadataCallback, string folderName)
        {
            return Show(files, getMetadataCallback, folderName, 2, false, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint, using DefaultHandlerKey.
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        /// <param name="folderName">Name of the folder to create when uploading multiple files.</param>
        public static UploadFileDialog Show(IEnumerable<FileInfo> files,
            Func<UploadFileViewModel, string> getMetadataCallback, string folderName,
            int maxConcurrent, bool autoUpload, bool allowNewUpload)
        {
            var dialog = new UploadFileDialog(getMetadataCallback, folderName);
            dialog.MaxConcurrentUploads = maxConcurrent;
            // These overloads set preloadFiles directly and call Show(); the effect is the same as
            // Show(files).
            dialog.preloadFiles = files;
            dialog.AutoUpload = autoUpload;
            dialog.AllowNewUpload = allowNewUpload;
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        public static UploadFileDialog UploadFiles(string uri, IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback)
        {
            return Show(uri, files, getMetadataCallback, 2, true, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        public static UploadFileDialog Show(string uri, IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback)
        {
            return Show(uri, files, getMetadataCallback, 2, false, false);
        }
        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        public static UploadFileDialog Show(string uri, IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback,
            int maxConcurrent, bool autoUpload, bool allowNewUpload)
        {
            var dialog = new UploadFileDialog(getMetadataCallback);
            dialog.UploadUri = uri;
            dialog.MaxConcurrentUploads = maxConcurrent;
            dialog.preloadFiles = files;
            dialog.AutoUpload = autoUpload;
            dialog.AllowNewUpload = allowNewUpload;
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        public static UploadFileDialog UploadFiles(IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback)
        {
            return Show(files, getMetadataCallback, 2, true, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        public static UploadFileDialog Show(IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback)
        {
            return Show(files, getMetadataCallback, 2, false, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        /// <param name="getMetadataCallback">Function defined to provide any metadata that may be needed during the upload.</param>
        public static UploadFileDialog Show(IEnumerable<FileInfo> files, Func<UploadFileViewModel, string> getMetadataCallback,
            int maxConcurrent, bool autoUpload, bool allowNewUpload)
        {
            var dialog = new UploadFileDialog(getMetadataCallback);
            dialog.MaxConcurrentUploads = maxConcurrent;
            dialog.preloadFiles = files;
            dialog.AutoUpload = autoUpload;
            dialog.AllowNewUpload = allowNewUpload;
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        public static UploadFileDialog UploadFiles(IEnumerable<FileInfo> files)
        {
            return Show(files, 2, true, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="files">Predefined files to preload.</param>
        public static UploadFileDialog Show(IEnumerable<FileInfo> files,
            int maxConcurrent, bool autoUpload, bool allowNewUpload)
        {
            var dialog = new UploadFileDialog();
            dialog.MaxConcurrentUploads = maxConcurrent;
            dialog.preloadFiles = files;
            dialog.AutoUpload = autoUpload;
            dialog.AllowNewUpload = allowNewUpload;
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        public static UploadFileDialog UploadFiles(string uri, IEnumerable<FileInfo> files)
        {
            return Show(uri, files, 2, true, false);
        }

        /// <summary>
        /// Enables upload a set of files to a default endpoint using DefaultHandlerKey and DefaultFolderName
        /// </summary>
        /// <param name="uri">Upload end point.</param>
        /// <param name="files">Predefined files to preload.</param>
        public static UploadFileDialog Show(string uri, IEnumerable<FileInfo> files,
            int maxConcurrent, bool autoUpload, bool allowNewUpload)
        {
            var dialog = new UploadFileDialog();
            dialog.UploadUri = uri;
            dialog.MaxConcurrentUploads = maxConcurrent;
            dialog.preloadFiles = files;
            dialog.AutoUpload = autoUpload;
            dialog.AllowNewUpload = allowNewUpload;
            dialog.Show();
            return dialog;
        }
        #endregion

        #region Command Processors
        private bool CanBrowse()
        {
            return btnBrowse.IsEnabled;
        }

        private void Browse()
        {
            try
            {
                OpenFileDialog fileBrowser = new OpenFileDialog();
                fileBrowser.Multiselect = AllowMultiselect;
                try
                {
                    if (!string.IsNullOrEmpty(Filters))
                    {
                        fileBrowser.Filter = Filters;
                    }
                    else
                    {
                        fileBrowser.Filter = "All Files (*.*)|*.*";
                    }
                }
                catch
                {
                    fileBrowser.Filter = "All Files (*.*)|*.*";
                }
                if (fileBrowser.ShowDialog() == true)
                {
                    this.AddFiles(fileBrowser.Files);
                    // Auto-upload after browsing starts even if every added file was rejected;
                    // Upload then runs with only failed entries.
                    if (AutoUpload && (viewModel.Files.Count > 0))
                    {
                        BeginUpload();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private bool CanUpload()
        {
            return btnUpload.IsEnabled;
        }

        private void Upload()
        {
            // Files.Count includes entries recorded as failed, so this guard only catches a list
            // that is completely empty.
            if (viewModel.Files.Count == 0)
            {
                MessageBox.Show("No files to upload. Please select one or more files first.", "Upload Files", MessageBoxButton.OK);
                return;
            }
            // When UploadUri was never set, DefaultUploadUri is resolved here on first use.
            // _uploadUri is assigned only after the resolve succeeds, so a failed resolve is tried
            // again on the next call.
            if (string.IsNullOrEmpty(_uploadUri))
            {
                Uri resolvedUri = null;
                try
                {
                    resolvedUri = FileQuery.ResolveUrl(DefaultUploadUri);
                    _uploadUri = DefaultUploadUri;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Upload", MessageBoxButton.OK);
                    return;
                }
                viewModel.UploadUri = resolvedUri;
            }

            // The concurrency limit is read when the upload starts, so changing
            // MaxConcurrentUploads during an upload has no effect on that run.
            viewModel.BeginUpload(MaxConcurrentUploads);
        }

        private void BeginUpload()
        {
            // This waits 100 ms on a pool thread and then calls Upload through the Dispatcher, so
            // the upload starts after the current UI work (opening the window, closing the file
            // picker) has finished. Upload touches UI-bound state, so it has to run on the UI
            // thread.
            ThreadPool.QueueUserWorkItem(o =>
            {
                Thread.Sleep(100);
                this.Dispatcher.BeginInvoke(() => Upload());
            });
        }

        private bool CanReset()
        {
            return btnClearAll.IsEnabled;
        }

        private void Reset()
        {
            // Clearing also resets the results label to black "Ready", so colors from the last run
            // do not carry over.
            this.lblResultsMessage.Foreground = new SolidColorBrush(Colors.Black);
            this.lblResultsMessage.Text = "Ready";
            viewModel.Reset();
        }

        private void Cancel()
        {
            viewModel.CancelUpload();
        }

        private bool AddFiles(IEnumerable<FileInfo> files)
        {
            // When multiselect is off the user is warned but not stopped; the loop below keeps
            // only the first file that is accepted and skips the rest.
            if (files.Count() > 1 && !AllowMultiselect)
            {
                MessageBox.Show( "You are not allowed to select multiple files, only one file will be uploaded.", this.Title.ToString(), MessageBoxButton.OK);
            }
            foreach (FileInfo file in files)
            {
                // The loop breaks only after a file is accepted. A rejected file does not end it,
                // so with multiselect off the next file is tried.
                if (AddFile(file) && !AllowMultiselect)
                {
                    break;
                }
            }

            // The result depends on the view model's ready count, not on whether this call added
            // anything. Files added earlier still make it true, and the Loaded handler uses false
            // to close the dialog when AutoClose is set.
            return viewModel.ReadyCount > 0;
        }
        private bool AddFile(FileInfo file)
        {
            string fileName = file.Name;

            try
            {
                // A name with no extension that also does not exist is treated as a folder; a file
                // without an extension that does exist passes on to the remaining checks.
                if (string.IsNullOrEmpty(file.Extension) )
                {
                    if (!file.Exists) 
                    {
                        ShowFolderNotAllowed(fileName);
                        // Each rejected file is still recorded through CreateAsFailed with a
                        // reason, so the user sees it in the list, but AddFile returns false and
                        // it is not counted as added.
                        UploadFileViewModel.CreateAsFailed(viewModel, file, "Folders not allowed.");
                        return false;
                    }
                }
                // The list is rebuilt from ExcludeFileExtension for every file, so a change to the
                // property takes effect on the next file added. The match ignores case against
                // FileInfo.Extension, so ".EXE" matches ".exe", and a file without an extension
                // never matches unless the list has an empty entry (for example from "||").
                excludedExt = new List<string>(ExcludeFileExtension.Split('|'));
                if (excludedExt.Contains(file.Extension, StringComparer.OrdinalIgnoreCase))
                {
                    ShowFileRestricted(fileName);
                    UploadFileViewModel.CreateAsFailed(viewModel, file, "Requested file not allowed.");
                    return false;
                }
                // The duplicate check uses the bare file name, so two different files with the
                // same name from different folders count as the same file and only the first is
                // kept.
                if (viewModel.ContainsFile(fileName))
                {
                    ShowFileAlreadySelected(fileName);
                    UploadFileViewModel.CreateAsFailed(viewModel, file, "File already selected.");
                    return false;
                }
                // Compares bytes against KB times 1024 in long arithmetic; with the default of
                // int.MaxValue KB the product is about 2.2 TB and does not overflow, whereas int
                // arithmetic would wrap to a negative limit and reject every file.
                if (file.Length > MaxFileSizeKB * 1024L)
                {
                    ShowFileTooLarge(fileName);
                    UploadFileViewModel.CreateAsFailed(viewModel, file, "File is too large.");
                    return false;
                }
                // The order of checks decides which message is shown: folder, then excluded
                // extension, then duplicate, then too large, then empty. A file that fails several
                // rules reports only the first.
                if (file.Length == 0)
                {
                    ShowFileTooSmall(fileName);
                    UploadFileViewModel.CreateAsFailed(viewModel, file, "File is empty.");
                    return false;
                }
                UploadFileViewModel fileViewModel = new UploadFileViewModel();
                fileViewModel.Initialize(viewModel, file);
                viewModel.Files.Add(fileViewModel);
                return true;
            }
            catch
            {
                MessageBox.Show(string.Format(Strings.UnableToAddFile_Message, fileName), Strings.UnableToAddFile_Title, MessageBoxButton.OK);
            }
            return false;
        }
        #endregion

        #region Private Helper Methods
        private bool GotoState(string state)
        {
            return GotoState(state, true);
        }

        private bool GotoState(string state, bool useTransition)
        {
            return VisualStateManager.GoToState(this, state, useTransition);
        }

        private void GotoFocused()
        {
            if (null != closeButton)
            {
                closeButton.SetFocusedAppearance();
            }
            SetBackground(true);
        }

        private void GotoUnfocused()
        {
            if (null != closeButton)
            {
                closeButton.SetUnfocusedAppearance();
            }
            SetBackground(false);
        }

        const double defaultFileNameWidth = 230;
        const byte bkfocusAlpha = 0xCF;
        const byte bkunfocusAlpha = 0x3F;
        private void SetBackground(bool isFocused)
        {
            if ((null != mainBackground) && (null != Background))
            {
                var brush = mainBackground.Background as RadialGradientBrush;
                if (isFocused)
                {
                    // Only the alpha of the first gradient stop changes with focus, and the RGB
                    // comes from Background. The template's MainBackground is assumed to use a
                    // RadialGradientBrush with at least one stop; otherwise this throws.
                    brush.GradientStops[0].Color = Color.FromArgb(bkfocusAlpha, Background.Color.R, Background.Color.G, Background.Color.B);
                }
                else
                {
                    brush.GradientStops[0].Color = Color.FromArgb(bkunfocusAlpha, Background.Color.R, Background.Color.G, Background.Color.B);
                }
            }
        }

        internal void ShowCompleted()
        {
            // ShowCompleted may be called from a worker thread, so it re-enters itself on the UI
            // thread before it touches any controls or DialogResult.
            if (!this.Dispatcher.CheckAccess()) {
                this.Dispatcher.BeginInvoke(() => ShowCompleted());
                return;
            }

            this.UploadedCount = viewModel.FinishedCount;
            // Files.Count includes entries that were rejected when added, so any rejected file
            // keeps the run from counting as a full success.
            bool completedSuccess = (this.UploadedCount == viewModel.Files.Count);
            bool hasCancellations = (viewModel.CanceledCount > 0);
            // A run counts as a success when every file either finished or was canceled, as long
            // as at least one was canceled. For example, 3 files with 2 finished and 1 canceled
            // gives 3 == 3, which is success, and the label turns green.
            if (hasCancellations && ((viewModel.CanceledCount + viewModel.FinishedCount) == viewModel.Files.Count)) 
            { 
                completedSuccess = true; 
            }
            if (completedSuccess)
            {
                this.lblResultsMessage.Foreground = new SolidColorBrush(Colors.Green);
            }
            else if (hasCancellations)
            {
                this.lblResultsMessage.Foreground = new SolidColorBrush(Colors.Blue);
            }
            else
            {
                this.lblResultsMessage.Foreground = new SolidColorBrush(Colors.Brown);
            }

            this.lblResultsMessage.Text = viewModel.StatusFormatted;

            // Show results of the transaction without using MessageBox...
            bool wasCanceled = (viewModel.State == UploadState.Canceled || viewModel.State == UploadState.CanceledDone);
            // When the close button was confirmed during an upload (closeOnCancel), the dialog
            // closes with false and shows no message. A cancel from the Cancel button shows a
            // message instead.
            if (wasCanceled)
            {
                if (closeOnCancel) {
                    DialogResult = false;
                } else {
                    var title = "Upload Canceled";
                    var message = "Upload was canceled ...";
                    ShowMessage(title, message);
                }
            }
            else
            {
                var title = "Upload Completed";
                if (!completedSuccess)
                {
                    var message = "Upload completed with errors or some files were canceled.";
                    ShowMessage(title, message);
                }
                else if (hasCancellations)
                {
                    var message = "Upload completed, but some files were canceled";
                    ShowMessage(title, message);
                }
                else if(AutoClose)
                {
                    OnCompleted(this.UploadedCount);
                    this.DialogResult = true;
                    return;
                }
            }

            // Since progress items are already showing, let them manually close,
            // or possibly keep the dialog open depending on how the AutoClose applies...
            OnCompleted(this.UploadedCount);
        }

        private void ShowFileAlreadySelected(string fileName)
        {
            string message = "File [ {0} ] has already been selected.";
            message = string.Format(message, fileName);

            MessageBox.Show(
                   message,
                   this.Title.ToString(),
                   MessageBoxButton.OK);
        }

        private void ShowFileRestricted(string fileName)
        {
            string message = "File [ {0} ] is not allowed.";
            message = string.Format(message, fileName);

            MessageBox.Show(
                   message,
                   this.Title.ToString(),
                   MessageBoxButton.OK);
        }

        private void ShowFileTooLarge(string fileName)
        {
            string message = "File [ {0} ] is too large (max size allowed: {1} KB); this file will be skipped.";
            message = string.Format(message, fileName, MaxFileSizeKB);

            MessageBox.Show(
                   message,
                   this.Title.ToString(),
                   MessageBoxButton.OK);
        }

        private void ShowFileTooSmall(string fileName)
        {
            string message = "File [ {0} ] is a zero length file; this file will be skipped.";
            message = string.Format(message, fileName);

            MessageBox.Show(
                   message,
                   this.Title.ToString(),
                   MessageBoxButton.OK);
        }

        private void ShowFolderNotAllowed(string fileName)
        {
            string message = "File [ {0} ] appears to be a Folder or a Directory. this file will be skipped.";
            message = string.Format(message, fileName);

            MessageBox.Show(
                   message,
                   this.Title.ToString(),
                   MessageBoxButton.OK);
        }

        private void ShowMessage(string title, string message)
        {
            // The message box is queued to run after the current handler returns, so the results
            // label is drawn before the modal box blocks the UI.
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(
                       message,
                       title,
                       MessageBoxButton.OK);
            });
        }
        #endregion

        #region Resizing Code

        double minWidth;
        double newWidth;

        double minHeight;
        double newHeight;

        double originalLeft;
        double newLeft;

        double originalTop;
        double newTop;

        private void LeftStart()
        {
            // contentGrid.Width and Height must hold explicit values here. An unset value is NaN
            // and would make every resize calculation NaN.
            newWidth = contentGrid.Width;
            // Canvas.Left is converted with ToSingle, which keeps the value in single precision
            // before it is widened to double.
            newLeft = Convert.ToSingle(contentRoot.GetValue(Canvas.LeftProperty));
            // originalLeft is the furthest left edge can go right, the point where the width
            // reaches minWidth. For example, left 100, width 500 and minWidth 300 give a limit of
            // 300.
            originalLeft = newLeft + (newWidth - minWidth);
        }

        private void LeftResize(double change)
        {
            newLeft += change;
            newWidth -= change;

            // Moving past that limit pins both left and width at their minimum. newLeft and
            // newWidth keep accumulating, so dragging back moves the edge again only after the
            // pointer passes the limit.
            if (newLeft > originalLeft)
            {
                contentRoot.SetValue(Canvas.LeftProperty, originalLeft);
                contentGrid.Width = minWidth;
            }
            else
            {
                contentRoot.SetValue(Canvas.LeftProperty, newLeft);
                contentGrid.Width = newWidth;
            }
        }

        private void TopStart()
        {
            newHeight = contentGrid.Height;
            newTop = Convert.ToSingle(contentRoot.GetValue(Canvas.TopProperty));
            // This mirrors LeftStart for the vertical axis: top can move down only until the
            // height reaches minHeight.
            originalTop = newTop + (newHeight - minHeight);
        }

        private void TopResize(double change)
        {
            newHeight -= change;
            newTop += change;

            if (newTop > originalTop)
            {
                contentRoot.SetValue(Canvas.TopProperty, originalTop);
                contentGrid.Height = minHeight;
            }
            else
            {
                contentRoot.SetValue(Canvas.TopProperty, newTop);
                contentGrid.Height = newHeight;
            }
        }

        private void RightStart()
        {
            newWidth = contentGrid.Width;
        }

        private void RightResize(double change)
        {
            newWidth += change;
            // The running value is kept separately from the clamped width, so dragging below the
            // minimum and then back does not jump.
            if (newWidth < minWidth)
            {
                contentGrid.Width = minWidth;
            }
            else
            {
                contentGrid.Width = newWidth;
            }
        }

        private void BottomStart()
        {
            newHeight = contentGrid.Height;
        }

        private void BottomResize(double change)
        {
            newHeight += change;
            if (newHeight < minHeight)
            {
                contentGrid.Height = minHeight;
            }
            else
            {
                contentGrid.Height = newHeight;
            }
        }

        Thumb E;
        Thumb W;
        Thumb N;
        Thumb S;
        Thumb SE;
        Thumb SW;
        Thumb NE;
        Thumb NW;
        #endregion

        #region Template Parts

        Grid root;
        Grid contentRoot;
        Grid contentGrid;
        DialogCloseButton closeButton;
        Border mainBackground;
        ActionButton btnBrowse;
        ActionButton btnUpload;
        ActionButton btnClearAll;
        ActionButton btnCancel;
        TextBlock lblResultsMessage;
        TextBlock txtFilesCount;
        TextBlock txbFileHeader;
        ListBox FileList;
        #endregion

        #region Control Handlers
        void Root_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicks are marked handled so the platform's default context menu does not
            // appear over the dialog.
            e.Handled = true;
        }

        void FileList_Drop(object sender, DragEventArgs e)
        {
            if (null == e.Data) { return; }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                int count = FileList.Items.Count;
                // With multiselect off, a drop is ignored once the list has any entry, including
                // entries recorded as failed.
                if (!AllowMultiselect && count > 0)
                {
                    return;
                }
                var droppedFiles = e.Data.GetData(DataFormats.FileDrop) as FileInfo[];
                if (droppedFiles != null && droppedFiles.Length > 0)
                {
                    AddFiles(droppedFiles);
                }

                if (count == 0 && FileList.Items.Count > 0)
                {
                    FileList.SelectedIndex = 0;
                }

                // Unlike Browse, a drop starts the upload at once rather than after a delay, and
                // it starts whenever the list has any entry.
                if (AutoUpload && FileList.Items.Count > 0)
                {
                    Upload();
                }
            }
        }

        void FileList_GotFocus(object sender, RoutedEventArgs e)
        {
            var listboxItem = e.OriginalSource as ListBoxItem;
            // Focusing an item selects it, so keyboard focus and the selection stay on the same
            // item.
            if (null != listboxItem && !listboxItem.IsSelected) 
            { 
                listboxItem.IsSelected = true;
            }
        }

        void FileList_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        void FileList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var items = new ObservableCollection<ContextMenuItem>();
            if (btnBrowse.Visibility == Visibility.Visible)
            {
                // Menu entries mirror the visible buttons, and each one is enabled according to
                // whether its button is enabled.
                items.Add(new TextContextMenuItem() { Text = btnBrowse.Content.ToString(), Execute = () => this.Browse(), CanExecute = () => this.CanBrowse(), Image = ResourceMgr.FolderImage });
            }
            if (btnUpload.Visibility == Visibility.Visible)
            {
                items.Add(new TextContextMenuItem() { Text = btnUpload.Content.ToString(), Execute = () => this.Upload(), CanExecute = () => this.CanUpload(), Image = ResourceMgr.UploadFileImage });
            }
            if (btnClearAll.Visibility == Visibility.Visible)
            {
                items.Add(new TextContextMenuItem() { Text = btnClearAll.Content.ToString(), Execute = () => this.Reset(), CanExecute = () => this.CanReset() });
            }

            if (items.Count > 0)
            {
                var menu = new ContextMenu(this);
                foreach (var item in items)
                { 
                    menu.MenuItems.Add(item); 
                }
                menu.Show(e.GetPosition(null));
            }
        }

        void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Browse is disabled while the file picker is open so it cannot be opened twice; the
            // picker blocks until the user closes it.
            btnBrowse.IsEnabled = false;
            Browse();
            btnBrowse.IsEnabled = true;
        }

        void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            Upload();
        }

        void btnClearAll_Click(object sender, RoutedEventArgs e)
        {
            Reset();
        }

        void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes with false after a cancelled run, cancels a run in progress without
            // closing, and closes with true in any other state.
            if (viewModel.State == UploadState.Canceled || viewModel.State == UploadState.CanceledDone)
            {
                DialogResult = false;
            }
            else if (viewModel.State == UploadState.InProgress)
            {
                this.Cancel();
            }
            else
            {
                DialogResult = true;
            }
        }

        void txtFilesCount_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.IsDebugWriting)
            {
                var selected = FileList.SelectedItem as UploadFileViewModel;
                if (null == selected) return;

                var dialog = new DebugMessageDialog();
                dialog.Message = selected.DebugMessage;
                dialog.Closed += (s, args) =>
                    {
                        this.Focus();
                    };
                dialog.Show();
            }
        }

        void contentGrid_SizeChanged(object s, SizeChangedEventArgs e)
        {
            var previousWidth = e.PreviousSize.Width;
            // The first layout pass reports a previous width of 0. Skipping it stops the whole
            // initial width from being treated as a resize delta.
            if (previousWidth == 0)
            {
                return;
            }
            var actualDelta = e.NewSize.Width - e.PreviousSize.Width;

            // The view model gets the raw delta even when the header width is clamped, so its
            // column widths may drift away from the header once the clamp has been hit.
            viewModel.WidthChanged(actualDelta);

            if (null != txbFileHeader)
            {
                var newWidth = txbFileHeader.Width + actualDelta;
                // The header width follows the grid's width changes but never goes below
                // defaultFileNameWidth, which is 230. For example, 300 with a delta of -100 gives
                // 230, not 200.
                if (newWidth > defaultFileNameWidth)
                {
                    txbFileHeader.Width = newWidth;
                }
                else
                {
                    txbFileHeader.Width = defaultFileNameWidth;
                }
            }
        }

        void UploadFileDialog_GotFocus(object sender, RoutedEventArgs e)
        {
            GotoFocused();
        }

        void UploadFileDialog_LostFocus(object sender, RoutedEventArgs e)
        {
            GotoUnfocused();
        }

        void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "State")
            {
                // Once DialogResult is set the window is closing, and state changes no longer
                // drive visual states or labels.
                if (DialogResult != null)
                {
                    return;
                }
                GotoState(viewModel.State.ToString());

                if (viewModel.State == UploadState.InProgress)
                {
                    lblResultsMessage.Text = "Uploading...";
                    // Dropping files is turned off while an upload runs and turned back on only
                    // when the state returns to NotStarted. Other states leave it as it was.
                    if (null != FileList) { FileList.AllowDrop = false; }
                }
                else if (viewModel.State == UploadState.NotStarted)
                {
                    if (null != FileList) { FileList.AllowDrop = true; }
                }
            }
        }
        #endregion

        #region Template Parts' events handlers

        void thbRight_DragStarted(object s, DragStartedEventArgs e)
        {
            RightStart();
        }

        void thbRight_DragDelta(object s, DragDeltaEventArgs e)
        {
            RightResize(e.HorizontalChange);
        }

        void thbBottom_DragStarted(object s, DragStartedEventArgs e)
        {
            BottomStart();
        }

        void thbBottom_DragDelta(object s, DragDeltaEventArgs e)
        {
            BottomResize(e.VerticalChange);
        }

        void thbLeft_DragStarted(object s, DragStartedEventArgs e)
        {
            LeftStart();
        }

        void thbLeft_DragDelta(object s, DragDeltaEventArgs e)
        {
            LeftResize(e.HorizontalChange);
        }

        void thbTop_DragStarted(object s, DragStartedEventArgs e)
        {
            TopStart();
        }

        void thbTop_DragDelta(object s, DragDeltaEventArgs e)
        {
            TopResize(e.VerticalChange);
        }

        void thbBottomRight_DragStarted(object s, DragStartedEventArgs e)
        {
            this.BottomStart();
            this.RightStart();
        }

        void thbBottomRight_DragDelta(object s, DragDeltaEventArgs e)
        {
            BottomResize(e.VerticalChange);
            RightResize(e.HorizontalChange);
        }


        void thbBottomLeft_DragStarted(object s, DragStartedEventArgs e)
        {
            this.BottomStart();
            this.LeftStart();
        }

        void thbBottomLeft_DragDelta(object s, DragDeltaEventArgs e)
        {
            BottomResize(e.VerticalChange);
            LeftResize(e.HorizontalChange);
        }

        void thbTopRight_DragStarted(object s, DragStartedEventArgs e)
        {
            this.TopStart();
            this.RightStart();
        }

        void thbTopRight_DragDelta(object s, DragDeltaEventArgs e)
        {
            TopResize(e.VerticalChange);
            RightResize(e.HorizontalChange);
        }

        void thbTopLeft_DragStarted(object s, DragStartedEventArgs e)
        {
            this.TopStart();
            this.LeftStart();
        }

        void thbTopLeft_DragDelta(object s, DragDeltaEventArgs e)
        {
            TopResize(e.VerticalChange);
            LeftResize(e.HorizontalChange);
        }

        #endregion
    }
}
