/*
 * Tracks one local file through an upload and mirrors its progress into a bound UploadFileView via
 * property-change notifications and VisualStateManager states named after FileStates members. The
 * owning UploadFileDialogViewModel supplies the handler key, metadata callback and debug flag in
 * Initialize, receives progress, finish and completion reports, and runs view-touching work
 * through its Invoke. A file must be moved to Pending by SetPending before BeginUpload opens its
 * stream and hands it, with metadata and an overwrite prompt, to a new UploadFileWriter. The
 * Upload* methods record progress and outcome; UploadCompleted closes the stream and marks the
 * file completed, after which SetPending and BeginUpload refuse it.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CALNOREN.Interlink
{
    public sealed class UploadFileViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Applied to txtFileName when the view attaches; InitializeFileNameWidth changes it
        /// beforehand, and UpdateFileNameWidth resizes an already attached view.
        /// </summary>
        private double defaultFileNameWidth = 215;
        private StringBuilder _debugString = new StringBuilder();
        private FileInfo fileInfo;
        private ContextMenu contextMenu;
        /// <summary>
        /// Set only in BeginUpload and cleared by Close, so CancelUpload can tell a running upload
        /// from a pending one.
        /// </summary>
        private UploadFileWriter writer;
        private MouseClickManager clickManager;
        private UploadFileDialogViewModel ownerViewModel;
        /// <summary>
        /// Copied from the owner in Initialize and called once in BeginUpload; CreateAsFailed
        /// leaves it unset.
        /// </summary>
        internal Func<UploadFileViewModel, string> GetMetadata;
        internal string UploadUri;
        internal string HandlerKey;

        internal UploadFileViewModel()
        {
        }

        internal void Initialize(UploadFileDialogViewModel ownerControlViewModel, FileInfo fileInfo)
        {
            this.fileInfo = fileInfo;
            this.ownerViewModel = ownerControlViewModel;
            this.IsDebugWriting = ownerControlViewModel.IsDebugWriting;
            this.HandlerKey = ownerControlViewModel.HandlerKey;
            this.GetMetadata = ownerControlViewModel.GetMetadata;

            // An empty file is failed and completed at once, so IsCompleted is true and SetPending
            // and BeginUpload will ignore it; no view exists yet, so InitializeView applies the
            // Error visual state later.
            if (fileInfo.Length == 0)
            {
                this.LastException = "Zero length file, nothing to upload.";
                this.State = FileStates.Error;
                this.UploadCompleted(0.0);
            }
            else
                this.LastException = String.Empty;
        }


        internal void InitializeView(UploadFileView view)
        {
            this.View = view;

            // Must be created before SubscribeToEvents runs, or the DoubleClick hookup is skipped
            // by its null check.
            clickManager = new MouseClickManager(view);

            this.ownerViewModel.Invoke(SubscribeToEvents);

            // Passing false jumps to the current state without a transition, covering state
            // changes made before the view existed.
            VisualStateManager.GoToState(this.View, this.State.ToString(), false);
            this.View.txtFileName.Width = defaultFileNameWidth;

            
        }

        internal void UninitializeView()
        {
            this.ownerViewModel.Invoke(UnsubscribeToEvents);
        }

        internal void InitializeFileNameWidth(double width)
        {
            defaultFileNameWidth = width;
        }

        internal void UpdateFileNameWidth(double newWidth)
        {
            if (this.View != null)
                this.View.txtFileName.Width = newWidth;
        }

        /// <summary>
        /// Completed or closed files stay as they are; otherwise the target address is stored and
        /// the Pending state that BeginUpload requires is set.
        /// </summary>
        internal void SetPending(Uri uri)
        {
            if (this.IsCompleted || this.IsClosed)
                return;

            this.UploadUri = uri.ToString();
            this.State = FileStates.Pending;
        }

        internal bool BeginUpload()
        {
            if (this.IsCompleted || this.IsClosed)
                return false;

            if (this.State != FileStates.Pending)
                return false;

            try
            {
                // Start and end are set equal so ElapsedTime reads zero until UploadCompleted sets
                // the end time.
                this.State = FileStates.Uploading;
                this.StartTimestamp = DateTime.Now;
                this.EndTimestamp = this.StartTimestamp;
                this.FileStream = this.fileInfo.OpenRead();

                this.IsSelected = true;

                var metadata = GetMetadata(this);

                writer = new UploadFileWriter();
                writer.BeginWrite(this, metadata, HandleFileAlreadyExists);
                return true;
            }
            catch (Exception ex)
            {
                this.UploadError(ex.Message);
                this.UploadCompleted(0);
            }
            return false;
        }

        /// <summary>
        /// Runs inside the owner's Invoke because it may show a MessageBox. A custom
        /// FileAlreadyExistsHandler wins, then AllowFileOverwrite asks the user with OK/Cancel,
        /// else overwrite is refused; each branch calls the callback exactly once.
        /// </summary>
        internal void HandleFileAlreadyExists(string fileName, Action<bool> callback)
        {
            this.ownerViewModel.Invoke(delegate()
            {
                if (this.ownerViewModel.view.FileAlreadyExistsHandler != null)
                    callback(this.ownerViewModel.view.FileAlreadyExistsHandler(fileName));
                else if (this.ownerViewModel.view.AllowFileOverwrite)
                {
                    if (MessageBox.Show("File already exists; overwrite?", "File Exists", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        callback(true);
                    else
                        callback(false);
                }
                else
                    callback(false);
            });
        }

        internal bool CanCancelUpload()
        {
            return this.State == FileStates.Uploading;
        }

        /// <summary>
        /// While a writer exists cancellation is only requested from it. Without a writer only a
        /// Pending file is canceled here: it is completed with its bytes so far and then set to
        /// Canceled; Ready, Finished or Error files are left unchanged.
        /// </summary>
        internal void CancelUpload()
        {
            if (writer != null)
                writer.RequestCancel();
            else
            {
                if (this.State == FileStates.Pending)
                {
                    this.UploadCompleted(this.BytesUploaded);
                    this.State = FileStates.Canceled;
                }
            }
        }

        internal bool CanRemove()
        {
            return this.State == FileStates.Ready;
        }

        internal void Remove()
        {
            // Closing first releases the file stream before the owner drops the entry.
            this.Close();

            this.ownerViewModel.RemoveFile(this);
        }

        internal bool CanShowDetail()
        {
            return this.State == FileStates.Ready ||
                this.State == FileStates.Finished ||
                this.State == FileStates.Canceled ||
                this.State == FileStates.Error;
        }

        internal void ShowDetail()
        {
            this.ownerViewModel.ShowDetail(this);
        }

        /// <summary>
        /// Repeat calls return early via IsClosed. Clearing the writer means a later CancelUpload
        /// takes the pending branch instead of reaching the writer.
        /// </summary>
        internal void Close()
        {
            if (this.IsClosed)
                return;

            this.IsClosed = true;
            this.writer = null;

            if (this.FileStream != null)
            {
                this.FileStream.Close();
                this.FileStream.Dispose();
            }

            this.FileStream = null;
        }

        internal void UploadProgress(long totalBytesSent, long bytesSent)
        {
            // Integer percentage from the cumulative count, e.g. 512 of 2048 bytes gives 51200 /
            // 2048 = 25. Zero-length files are completed in Initialize and never get here.
            // bytesSent goes to the owner separately from the total.
            this.Percentage = (int)((totalBytesSent * 100) / this.FileLength);
            this.ownerViewModel.FileProgress(bytesSent);
        }

        internal void UploadError(string exceptionMessage)
        {
            this.LastException = exceptionMessage;
            this.State = FileStates.Error;
        }

        internal void UploadCanceling()
        {
            this.State = FileStates.Canceling;
        }

        /// <summary>
        /// A recorded error message wins, so the state ends as Error; LastException is String.Empty
        /// after a normal Initialize, so a plain cancel stays Canceled.
        /// </summary>
        internal void UploadCanceled()
        {
            this.State = FileStates.Canceled;

            if (!String.IsNullOrEmpty(this.LastException))
                this.State = FileStates.Error;
        }

        internal void UploadFinished()
        {
            this.State = FileStates.Finished;
            this.ownerViewModel.FileFinished();
        }

        /// <summary>
        /// The end time is set before Close so ElapsedTime and TransferRate observers are notified;
        /// the owner then receives the file name and result text.
        /// </summary>
        internal void UploadCompleted(double totalBytesSent, string result = "")
        {
            this.EndTimestamp = DateTime.Now;
            this.Close();
            this.BytesUploaded = totalBytesSent;
            this.IsCompleted = true;

            this.ownerViewModel.FileCompleted(this.FileName, result);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        

        /// <summary>
        /// The event is raised inside the owner's Invoke, like every other view-touching call in
        /// this class.
        /// </summary>
        void OnPropertyChanged(string propertyName)
        {
            this.ownerViewModel.Invoke(delegate()
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            });
        }

        public string FileName
        {
            get { return this.fileInfo.Name; }
        }

        /// <summary>
        /// Caches the first length read, so later changes to the file on disk are not seen.
        /// </summary>
        long? _fileSize;
        public long FileLength
        {
            get
            {
                if (!_fileSize.HasValue)
                    _fileSize = this.fileInfo.Length;
                return _fileSize.Value;
            }
        }

        public string LastException { get; private set; }

        double _bytesUploaded;
        public double BytesUploaded
        {
            get
            {
                return _bytesUploaded;
            }
            internal set
            {
                this._bytesUploaded = value;
                OnPropertyChanged("BytesUploaded");
            }
        }

        int _percentage;
        public int Percentage
        {
            get
            {
                return this._percentage;
            }
            internal set
            {
                // Notifies only on a real change, so repeated progress reports with the same value
                // raise nothing.
                if (this._percentage != value)
                {
                    this._percentage = value;
                    OnPropertyChanged("Percentage");
                }
            }
        }

        FileStates _state;
        public FileStates State
        {
            get
            {
                return _state;
            }
            internal set
            {
                // On a change the view moves, with transitions, to the visual state whose name is
                // the enum member's name, e.g. "Uploading".
                if (_state != value)
                {
                    this._state = value;

                    if (this.View != null)
                    {
                        this.ownerViewModel.Invoke(delegate()
                        {
                            VisualStateManager.GoToState(this.View, this.State.ToString(), true);
                        });
                    }

                    OnPropertyChanged("State");
                }
            }
        }

        public bool IsCompleted { get; private set; }
        public bool IsClosed { get; private set; }

        public string ToolTipText
        {
            get
            {
                // Yields text such as the file name followed by the formatted size in parentheses.
                var fileLengthString = new ByteConverter().ConvertToString(FileLength);
                return FileName + "  ( " + fileLengthString + " )";
            }
        }

        public DateTime StartTimestamp { get; private set; }
       
        DateTime _endTimestamp;
        public DateTime EndTimestamp
        {
            get
            {
                return _endTimestamp;
            }
            // Both ElapsedTime and TransferRate derive from this value, so both are announced.
            private set
            {
                _endTimestamp = value;
                OnPropertyChanged("ElapsedTime");
                OnPropertyChanged("TransferRate");
            }
        }

        public TimeSpan ElapsedTime
        {
            get
            {
                // Zero when the upload never started (StartTimestamp still MinValue) or is still
                // running (end equals start).
                if (this.EndTimestamp == this.StartTimestamp || this.StartTimestamp == DateTime.MinValue)
                    return new TimeSpan(0, 0, 0);
                return this.EndTimestamp.Subtract(this.StartTimestamp);
            }
        }

        public double ElapsedSeconds
        {
            get
            {
                return this.ElapsedTime.TotalSeconds;
            }
        }

        public double TransferRate
        {
            get
            {
                // Bytes per second, e.g. 1,048,576 bytes over 4 seconds gives 262,144; either
                // value being zero returns 0 and avoids dividing by zero.
                if (this.BytesUploaded == 0 || this.ElapsedSeconds == 0)
                    return 0;
                return this.BytesUploaded / this.ElapsedSeconds;
            }
        }

        public bool IsSelected
        { 
            get { return _isSelected; }
            // Selecting makes this the owner's SelectedFile; deselecting leaves the owner's
            // selection unchanged.
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");

                if (value)
                    ownerViewModel.SelectedFile = this;
            }
        }

        bool _isSelected;

        internal UploadFileView View { get; set; }

        internal Stream FileStream { get; private set; }

        internal StringBuilder DebugString
        {
            get { return this._debugString; }
        }

        internal string DebugMessage
        {
            get
            {
                return this.DebugString.ToString();
            }
        }
        internal bool IsDebugWriting { get; set; }

        #region Commands

        ICommand _cancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                // Created once on first read and reused, as are the other two commands.
                if (_cancelCommand == null)
                    _cancelCommand = new CancelCommand(this);
                return _cancelCommand;
            }
        }

        ICommand _removeCommand;
        public ICommand RemoveCommand
        {
            get
            {
                if (_removeCommand == null)
                    _removeCommand = new RemoveCommand(this);
                return _removeCommand;
            }
        }

        ICommand _showDetailCommand;
        public ICommand ShowDetailCommand
        {
            get
            {
                if (_showDetailCommand == null)
                    _showDetailCommand = new ShowDetailCommand(this);
                return _showDetailCommand;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Paired with UnsubscribeToEvents; both guard against a missing click manager or view and
        /// run through the owner's Invoke.
        /// </summary>
        void SubscribeToEvents()
        {
            if (this.clickManager != null)
            {
                this.clickManager.DoubleClick += UploadFileView_DoubleClick;
            }

            if (View != null)
            {
                View.MouseLeftButtonUp += UploadFileView_MouseLeftButtonUp;
                View.MouseRightButtonDown += UploadFileView_MouseRightButtonDown;
                View.MouseRightButtonUp += UploadFileView_MouseRightButtonUp;
            }
        }

        void UnsubscribeToEvents()
        {
            if (this.clickManager != null)
            {
                this.clickManager.DoubleClick -= UploadFileView_DoubleClick;
            }

            if (View != null)
            {
                View.MouseLeftButtonUp -= UploadFileView_MouseLeftButtonUp;
                View.MouseRightButtonDown -= UploadFileView_MouseRightButtonDown;
                View.MouseRightButtonUp -= UploadFileView_MouseRightButtonUp;
            }
        }

        /// <summary>
        /// Opens the detail view only when ShowDetailCommand allows it in the current state.
        /// </summary>
        private void UploadFileView_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.ShowDetailCommand.CanExecute(null))
                this.ShowDetail();
        }

        /// <summary>
        /// Left clicks are passed to the click manager, which raises DoubleClick.
        /// </summary>
        private void UploadFileView_MouseLeftButtonUp(object s, MouseButtonEventArgs e)
        {
            clickManager.HandleClick(s, e);
        }

        private void UploadFileView_MouseRightButtonDown(object s, MouseButtonEventArgs e)
        {
            // Suppress content menu displayed by the browser.
            e.Handled = true;
        }

        private void UploadFileView_MouseRightButtonUp(object s, MouseButtonEventArgs e)
        {
            // Handling the event and selecting the file come first, so the menu acts on this
            // entry.
            e.Handled = true;
            this.IsSelected = true;

            // Each item is gated by its Can* method, so the menu shows all three actions but
            // enables only those valid for the current state.
            var menuItems = new ObservableCollection<ContextMenuItem>();
            menuItems.Add(new TextContextMenuItem() { Text = "Cancel", Execute = this.CancelUpload, CanExecute = this.CanCancelUpload, Image = ResourceMgr.CancelImage });
            menuItems.Add(new TextContextMenuItem() { Text = "Remove", Execute = this.Remove, CanExecute = this.CanRemove, Image = ResourceMgr.RemoveImage });
            menuItems.Add(new TextContextMenuItem() { Text = "View Info", Execute = this.ShowDetail, CanExecute = this.CanShowDetail, Image = ResourceMgr.InformationImage });

            if (menuItems.Count > 0)
            {
                this.contextMenu = new ContextMenu(this.ownerViewModel.view);
                
                foreach (var menuItem in menuItems)
                    this.contextMenu.MenuItems.Add(menuItem);
                
                // Opened at the cursor position relative to the root element.
                this.contextMenu.Show(e.GetPosition(null));
            }
        }
        #endregion

        /// <summary>
        /// Builds an entry for a file that failed before it could be queued. Initialize is skipped,
        /// so HandlerKey, GetMetadata and IsDebugWriting stay unset; UploadCompleted reports it to
        /// the owner before it is added to Files.
        /// </summary>
        internal static void CreateAsFailed(UploadFileDialogViewModel ownerControlViewModel, FileInfo fileInfo, string errorMessage)
        {
            var file = new UploadFileViewModel();
            file.fileInfo = fileInfo;
            file.ownerViewModel = ownerControlViewModel;
            file.LastException = errorMessage;
            file.State = FileStates.Error;
            file.UploadCompleted(0);
            ownerControlViewModel.Files.Add(file);
        }
    }
}
