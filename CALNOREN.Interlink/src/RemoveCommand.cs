/*
 * A command that forwards every Execute to the view model's Remove method and reports that it can
 * always run.
 */
using System;
using System.Windows.Input;

namespace CALNOREN.Interlink
{
    public class RemoveCommand : ICommand
    {
        private UploadFileViewModel viewModel;

        public RemoveCommand(UploadFileViewModel uploadFileViewModel)
        {
            this.viewModel = uploadFileViewModel;
        }

        /// <summary>
        /// Because this always returns true, controls bound to the command are never disabled by
        /// it.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }
        
        public event EventHandler CanExecuteChanged;
        private void OnCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// The command parameter is ignored, and the view model given at construction decides what
        /// is removed.
        /// </summary>
        public void Execute(object parameter)
        {
            viewModel.Remove();
        }
    }
}
