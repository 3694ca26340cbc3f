// The half of UploadFileView that Silverlight's XAML build generates from UploadFileView.xaml.
using System.Windows;
using System.Windows.Controls;

namespace CALNOREN.Interlink
{
    public sealed partial class UploadFileView : UserControl
    {
        internal Grid LayoutRoot;
        internal VisualStateGroup DownloadStates;
        internal VisualState Ready;
        internal VisualState Pending;
        internal VisualState Uploading;
        internal VisualState Error;
        internal VisualState CancelPending;
        internal VisualState Canceling;
        internal VisualState Canceled;
        internal VisualState Finished;
        internal VisualState Removed;
        internal Button btnFileInfo;
        internal TextBlock txtFileName;
        internal TextBlock txtState;
        internal TextBlock txtFileSize;
        internal StackPanel Actions;
        internal Button btnRemove;
        internal Button btnCancel;

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/CALNOREN.Interlink;component/UploadFileView.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((Grid)(this.FindName("LayoutRoot")));
            this.DownloadStates = ((VisualStateGroup)(this.FindName("DownloadStates")));
            this.Ready = ((VisualState)(this.FindName("Ready")));
            this.Pending = ((VisualState)(this.FindName("Pending")));
            this.Uploading = ((VisualState)(this.FindName("Uploading")));
            this.Error = ((VisualState)(this.FindName("Error")));
            this.CancelPending = ((VisualState)(this.FindName("CancelPending")));
            this.Canceling = ((VisualState)(this.FindName("Canceling")));
            this.Canceled = ((VisualState)(this.FindName("Canceled")));
            this.Finished = ((VisualState)(this.FindName("Finished")));
            this.Removed = ((VisualState)(this.FindName("Removed")));
            this.btnFileInfo = ((Button)(this.FindName("btnFileInfo")));
            this.txtFileName = ((TextBlock)(this.FindName("txtFileName")));
            this.txtState = ((TextBlock)(this.FindName("txtState")));
            this.txtFileSize = ((TextBlock)(this.FindName("txtFileSize")));
            this.Actions = ((StackPanel)(this.FindName("Actions")));
            this.btnRemove = ((Button)(this.FindName("btnRemove")));
            this.btnCancel = ((Button)(this.FindName("btnCancel")));
        }
    }
}
