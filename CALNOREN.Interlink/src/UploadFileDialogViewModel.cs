/*
 * Tracks the files queued in an upload dialog and uploads them with a limit on how many run at
 * once. BeginUpload marks each non-errored file pending, adds up their sizes and starts files
 * through ContinueUpload. Each FileCompleted callback frees a slot, then either starts more files
 * or, once every file counts as completed, sets a final State and tells the view. Progress is
 * summed with Interlocked into a percentage. Change notifications and ContinueUpload are moved
 * onto the view's dispatcher thread. Edits to Files recompute State while the dialog has no
 * DialogResult.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Browser;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Collections.Specialized;

namespace CALNOREN.Interlink
{
    public sealed class UploadFileDialogViewModel : INotifyPropertyChanged
    {
        #region InotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string property)
        {
            // Goes through Invoke so handlers run on the dispatcher thread even when a file
            // reports progress from a worker thread.
            Invoke(() =>
                {
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null)
                        handler(this, new PropertyChangedEventArgs(property));
                });
        }
        #endregion

        /// <summary>
        /// Lower bound for the file-name column. WidthChanged never lets fileNameWidth fall below
        /// it.
        /// </summary>
        const double defaultWidth = 215;
        double fileNameWidth = defaultWidth;
        internal UploadFileDialog view;
        ChildWindow fileDetail;
        internal Dispatcher dispatcher;

        static readonly object progressLock = new object();
        long totalBytesSent = 0;
        /// <summary>
        /// Sum of FileLength over files set pending in BeginUpload. It is the divisor in
        /// FileProgress.
        /// </summary>
        long totalBytes = 0;
        /// <summary>
        /// Stays false until BeginUpload has queued the files. CancelUpload and FileCompleted do
        /// nothing while it is false.
        /// </summary>
        bool hasStarted = false;
        /// <summary>
        /// Uploads started but not yet reported through FileCompleted. ContinueUpload compares it
        /// with maxConcurrentFiles.
        /// </summary>
        int currentCount = 0;
        int maxConcurrentFiles = 0;

        internal UploadFileDialogViewModel(UploadFileDialog view)
        {
            this.view = view;
            this.dispatcher = view.Dispatcher;
            _files = new ObservableCollection<UploadFileViewModel>();
            // Subscribed before any file is added, so every later change to Files passes through
            // UploadFiles_CollectionChanged.
            _files.CollectionChanged += UploadFiles_CollectionChanged;
            State = UploadState.NotStarted;
        }

        #region Props
        public bool AllowNewUpload
        {
            get;
            private set;
        }
        public bool AllowMultiSelect
        {
            get;
            private set;
        }

        UploadState _state;
        public UploadState State
        {
            get
            {
                return _state;
            }
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged("State");
                }
            }
        }

        ObservableCollection<UploadFileViewModel> _files;
        public ObservableCollection<UploadFileViewModel> Files
        {
            get
            {
                return _files;
            }
        }

        bool _isComplete;
        public bool IsComplete
        {
            get
            {
                return _isComplete;
            }
            private set
            {
                _isComplete = value;
                // Only a change to true is announced. Reset and BeginUpload clear the flag
                // silently.
                if (value)
                    OnPropertyChanged("IsComplete");
            }
        }

        public string StatusFormatted
        {
            get
            {
                string result = string.Empty;
                // Pending and PendingSingleFile have no case here and give an empty string.
                switch (this.State)
                {
                    case UploadState.Canceled: 
                    case UploadState.CanceledDone: 
                        result = "Upload was canceled";
                        break;
                    case UploadState.Completed:  
                    case UploadState.CompletedDone:
                        result = "Upload completed";
                        break;
                    case UploadState.NotStarted:
                        result = "Upload not started";
                        break;
                    case UploadState.PartialComplete:  
                    case UploadState.PartialCompleteDone:
                        result = "Upload partially completed";
                        break;
                    case UploadState.InProgress:  
                        result = "Upload running...";
                        break;                    
                }
                return result;
            }
        }

        /// <summary>
        /// Each count re-enumerates Files on every read. Of these counts, only FinishedCount gets a
        /// change notification, through FileFinished.
        /// </summary>
        public int PendingCount
        {
            get
            {
                return Files.Where(f => f.State == FileStates.Pending).Count();
            }
        }

        public int ReadyCount
        {
            get
            {
                return Files.Where(f => f.State == FileStates.Ready).Count();
            }
        }

        public int CanceledCount
        {
            get
            {
                return Files.Where(f => f.State == FileStates.Canceled).Count();
            }
        }

        public int FinishedCount
        {
            get
            {
                return Files.Where(f => f.State == FileStates.Finished).Count();
            }
        }

        public int ErroredCount
        {
            get
            {
                return Files.Where(f => f.State == FileStates.Error).Count();
            }
        }

        public int CompletedCount
        {
            get
            {
                // CheckIsComplete compares this with Files.Count to decide whether the batch is
                // over.
                return Files.Where(f => f.IsCompleted).Count();
            }
        }

        double _percentage;
        public double Percentage
        {
            get
            {
                return _percentage;
            }
            internal set
            {
                _percentage = value;
                OnPropertyChanged("Percentage");
            }
        }

        internal Uri UploadUri
        {
            get;
            set;
        }
        internal string HandlerKey
        {
            get;
            set;
        }
        internal Func<UploadFileViewModel, ChildWindow> ViewFileDetailCallback
        {
            get;
            set;
        }

        internal bool IsDebugWriting
        {
            get;
            set;
        }
        internal Func<UploadFileViewModel, string> GetMetadata
        {
            get;
            set;
        }

        internal SolidColorBrush ViewBackground
        {
            get
            {
                return view.Background;
            }
        }

        UploadFileViewModel _selectedFile;
        public UploadFileViewModel SelectedFile
        {
            get
            {
                return _selectedFile;
            }
            set
            {
                if (_selectedFile != value)
                {
                    _selectedFile = value;
                    OnPropertyChanged("SelectedFile");
                    // Also marks the new item as selected. Setting null does not deselect the
                    // previous item.
                    if (_selectedFile != null && !_selectedFile.IsSelected)
                        _selectedFile.IsSelected = true;
                }
            }
        }

        #endregion

        internal void Reset()
        {
            foreach(var item in Files)
            {
                item.Close();
            }
            // Clearing fires UploadFiles_CollectionChanged, which sets NotStarted only while the
            // dialog is open. The assignment below covers the case where that handler returns
            // early.
            Files.Clear();
            IsComplete = false;
            hasStarted = false;
            State = UploadState.NotStarted;
        }

        internal void BeginUpload(int maxConcurrentUploads)
        {
            IsComplete = false;
            // hasStarted stays false while files are set pending, so completions reported during
            // that loop are ignored.
            hasStarted = false;
            currentCount = 0;
            totalBytesSent = 0;
            totalBytes = 0;
            Percentage = 0;
            maxConcurrentFiles = maxConcurrentUploads;
            State = UploadState.InProgress;
            foreach (var item in Files)
            {
                // Errored files keep their state and are left out of totalBytes, so the percentage
                // covers only files that will be sent.
                if (item.State != FileStates.Error)
                {
                    item.SetPending(this.UploadUri);
                    totalBytes += item.FileLength;
                }
            }
            hasStarted = true;
            // With an empty list, 0 completed equals 0 files, so the batch ends at once without
            // starting any upload.
            if (!CheckIsComplete())
            {
                ContinueUpload();
            }
        }

        internal void CancelUpload()
        {
            if (!hasStarted) return;
            // State changes before the files are cancelled, so a ContinueUpload triggered by a
            // cancelled file's completion sees Canceled and starts nothing new.
            if (view.AllowNewUpload)
                State = UploadState.Canceled;
            else
                State = UploadState.CanceledDone;
            foreach (var item in Files)
            {
                item.CancelUpload();
            }
        }

        internal bool ContainsFile(string fileName)
        {
            // Case-insensitive ordinal match. True when at least one queued file has that name.
            return !(0 == Files.Where(item => string.Compare(item.FileName, fileName, StringComparison.OrdinalIgnoreCase) == 0).Count());
        }

        internal void RemoveFile(UploadFileViewModel file)
        {
            Files.Remove(file);
        }

        #region Internal and private helper methods
        internal void Invoke(Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Off-thread callers return before the action runs, so they cannot rely on its
                // effect right away.
                dispatcher.BeginInvoke(action);
            }
        }

        internal void FileProgress(long bytesSent)
        {
            Interlocked.Add(ref totalBytesSent, bytesSent);
            // bytesSent is an increment. Example: 50 sent of 200 total gives 50*100/200 = 25. Long
            // division truncates to a whole percent.
            Percentage = totalBytesSent * 100 / totalBytes;
        }

        internal void FileFinished()
        {
            OnPropertyChanged("FinishedCount");
        }

        internal void FileCompleted(string fileName, string result)
        {
            if (!hasStarted) return;
            // Each completion frees one slot, reports the result to the view, then either ends the
            // batch or fills free slots.
            Interlocked.Decrement(ref currentCount);
            view.OnFileUploaded(fileName, result);
            if (!CheckIsComplete())
            {
                ContinueUpload();
            }
        }

        internal void ShowDetail(UploadFileViewModel fileViewModel)
        {
            // Always queued, even from the UI thread. A supplied callback must show its own
            // window, because only the built-in UploadFileDetail is shown here. Both paths attach
            // fileDetail_Closed.
            dispatcher.BeginInvoke(new Action(
                () =>
                {
                    if (ViewFileDetailCallback != null)
                    {
                        fileDetail = ViewFileDetailCallback(fileViewModel);
                        fileDetail.Closed += new EventHandler(fileDetail_Closed);
                    }
                    else
                    {
                        fileDetail = new UploadFileDetail(fileViewModel);
                        fileDetail.Background = ViewBackground;
                        fileDetail.Closed += new EventHandler(fileDetail_Closed);
                        fileDetail.Show();
                    }
                }
            ));
        }

        void ContinueUpload()
        {
            // Re-posts itself when called off-thread, so Files is enumerated only on the
            // dispatcher thread.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() =>
                    {
                        ContinueUpload();
                    });
                return;
            }
            // Walks Files in order and counts each item whose BeginUpload returns true. It stops
            // once currentCount reaches the cap. Example: cap 2 with one upload running, the next
            // started item makes it 2 and the loop breaks.
            foreach (var item in Files)
            {
                if ((State == UploadState.Canceled) || (State == UploadState.CanceledDone)) return;
                if (item.BeginUpload()) Interlocked.Increment(ref currentCount);
                if (currentCount >= maxConcurrentFiles) break;
            }
        }

        bool CheckIsComplete()
        {
            if (CompletedCount == Files.Count)
            {
                // A canceled batch keeps its Canceled (or CanceledDone) state, but the view is still
                // told the upload has completed.
                if (State != UploadState.Canceled && State != UploadState.CanceledDone)
                {
                    // AllowNewUpload picks the plain states or the Done variants. FinishedCount
                    // tells full success from partial. Example: 3 files, all completed, 2 finished
                    // gives PartialComplete.
                    if (view.AllowNewUpload)
                    {
                        if (FinishedCount == Files.Count)
                        {
                            State = UploadState.Completed;
                        }
                        else
                        {
                            State = UploadState.PartialComplete;
                        }
                    }
                    else
                    {
                        if (FinishedCount == Files.Count)
                        {
                            State = UploadState.CompletedDone;
                        }
                        else
                        {
                            State = UploadState.PartialCompleteDone;
                        }
                    }
                }
                // Reached for cancelled batches and empty lists as well.
                view.ShowCompleted();
                return true;
            }
            return false;
        }

        internal void WidthChanged(double delta)
        {
            // delta is added to the current width, so resizes accumulate, with defaultWidth as the
            // floor. Example: 215 plus -30 is 185, so the width stays 215. A later +40 gives 255.
            var newWidth = delta + fileNameWidth;
            if (newWidth > defaultWidth)
            {
                fileNameWidth = newWidth;
            }
            else
            {
                fileNameWidth = defaultWidth;
            }
            foreach (var item in Files)
            {
                item.UpdateFileNameWidth(fileNameWidth);
            }
        }

        #endregion

        #region EventHandlers
        void UploadFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(view.DialogResult.HasValue) return;
            if (e.NewItems != null && e.NewItems.Count > 0)
            {
                foreach (UploadFileViewModel file in e.NewItems)
                {
                    file.InitializeFileNameWidth(fileNameWidth);
                }
            }
            // Any Ready file makes the state Pending, or PendingSingleFile without multiselect. An
            // empty list means NotStarted. ErroredCount equal to CompletedCount marks the batch
            // partial. Any other mix leaves State unchanged.
            if (ReadyCount > 0)
            {
                if (view.AllowMultiselect)
                {
                    State = UploadState.Pending;
                }
                else
                {
                    State = UploadState.PendingSingleFile;
                }
            }
            else if (Files.Count == 0)
            {
                State = UploadState.NotStarted;
            }
            else if (ErroredCount == CompletedCount)
            {
                if(view.AllowNewUpload)
                    State = UploadState.PartialComplete;
                else
                    State = UploadState.PartialCompleteDone;
            }
        }

        void fileDetail_Closed(object sender, EventArgs e)
        {
            // Detaches the handler and drops the reference before focus returns to the dialog.
            fileDetail.Closed -= fileDetail_Closed;
            fileDetail = null;
            view.Focus();
        }
        #endregion
    }
}
