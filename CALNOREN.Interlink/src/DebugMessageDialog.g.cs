// The half of DebugMessageDialog that Silverlight's XAML build generates from DebugMessageDialog.xaml.
using System.Windows;
using System.Windows.Controls;

namespace CALNOREN.Interlink
{
    public partial class DebugMessageDialog : ChildWindow
    {
        internal Grid LayoutRoot;
        internal TextBox txtRichText;
        internal Button btnCancel;
        internal Button OKButton;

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
            System.Windows.Application.LoadComponent(this, new System.Uri("/CALNOREN.Interlink;component/DebugMessageDialog.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((Grid)(this.FindName("LayoutRoot")));
            this.txtRichText = ((TextBox)(this.FindName("txtRichText")));
            this.btnCancel = ((Button)(this.FindName("btnCancel")));
            this.OKButton = ((Button)(this.FindName("OKButton")));
        }
    }
}
