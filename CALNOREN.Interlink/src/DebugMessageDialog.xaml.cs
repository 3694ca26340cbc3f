/*
 * A child window that shows a message text and closes with a true result from OK or a false result
 * from cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace CALNOREN.Interlink
{
    public partial class DebugMessageDialog : ChildWindow
    {
        public DebugMessageDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Message reads and writes the text box directly, so it is usable only after
        /// InitializeComponent has run.
        /// </summary>
        public string Message { get { return txtRichText.Text; }
            set { txtRichText.Text = value;}
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
