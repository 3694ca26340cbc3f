using System.Windows;
using System.Windows.Controls;

namespace CALNOREN.Interlink
{
    public sealed partial class UploadFileView : UserControl
    {

        public UploadFileView()
        {
            InitializeComponent();

            // wire events to the view model
            this.Loaded += (s, e) =>
            {
                // ViewModel is null when there is no DataContext, so a view loaded without one
                // throws here.
                ViewModel.InitializeView(this);
            };

            this.Unloaded += (s, e) =>
            {
                ViewModel.UninitializeView();
                // Clearing the DataContext after unwiring lets a later reload inherit the view
                // model again from the row it is in.
                this.ClearValue(DataContextProperty);
            };
        }

        UploadFileViewModel ViewModel
        {
            get
            {
                // A cast rather than "as", so a DataContext of another type throws instead of
                // yielding null.
                return (UploadFileViewModel)this.DataContext;
            }
        }
    }
}
