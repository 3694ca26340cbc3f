/*
 * Wraps the upload view model's cancel action as an ICommand, so a bound control that runs the
 * command calls CancelUpload on the model given to the constructor.
 */
using System;
using System.Windows.Input;

namespace CALNOREN.Interlink
{
    public class CancelCommand : ICommand
    {
        private UploadFileViewModel viewModel;

        public CancelCommand(UploadFileViewModel uploadFileViewModel)
        {
            this.viewModel = uploadFileViewModel;
        }

        #region ICommand Members

        /// <summary>
        /// Cancel is always enabled; the command never checks whether an upload is running.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        private void OnCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void Execute(object parameter)
        {
            this.viewModel.CancelUpload();
        }

        #endregion

    }
}
