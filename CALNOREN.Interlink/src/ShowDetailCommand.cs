using System;
using System.Windows.Input;

namespace CALNOREN.Interlink
{
    /// <summary>
    /// Lets the UI open the detail window of the bound file, when the file's state allows it.
    /// </summary>
    public class ShowDetailCommand : ICommand
    {
        private UploadFileViewModel viewModel;

        public ShowDetailCommand(UploadFileViewModel uploadFileViewModel)
        {
            this.viewModel = uploadFileViewModel;
        }

        public bool CanExecute(object parameter)
        {
            return viewModel.CanShowDetail();
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            viewModel.ShowDetail();
        }
    }
}
