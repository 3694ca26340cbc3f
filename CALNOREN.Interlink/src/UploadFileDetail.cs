/*
 * A templated child window that shows an upload file view model as its DataContext. Template parts
 * are found in OnApplyTemplate, where the close button gets a handler that closes the window with
 * a true result. Escape also closes the window, and right mouse presses are swallowed. The
 * Background property tints the first gradient stop of the template's MainBackground border with a
 * fixed alpha, both when it is set and when the template is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CALNOREN.Interlink
{
    public sealed class UploadFileDetail : ChildWindow
    {
        Border mainBackground;
        ButtonBase btnClose;
        TextBox txtLastException;
        bool hasError = false;

        public UploadFileDetail(UploadFileViewModel viewModel)
        {
            // The style key is set before the null check, so the window is templated even without
            // a view model.
            DefaultStyleKey = typeof(UploadFileDetail);

            // With a null view model there is no DataContext and no key or mouse handlers, and
            // hasError stays false.
            if (viewModel == null)
                return;
            
            DataContext = viewModel;
            // LastException must not be null here. It is read only once, so later changes do not
            // affect the tab stop set in OnApplyTemplate.
            hasError = viewModel.LastException.Length > 0;

            this.KeyUp += new KeyEventHandler((s, args) =>
            {
                if (args.Key == Key.Escape)
                {
                    args.Handled = true;
                    Close();
                }
            });
            // Marking right presses as handled keeps the default Silverlight context menu from
            // opening over the dialog.
            this.MouseRightButtonDown += new MouseButtonEventHandler((s, e) =>
            {
                e.Handled = true;
            });
        }


        /// <summary>
        /// This hides Control.Background but uses the same dependency property. The getter cast
        /// throws if a brush other than a SolidColorBrush is stored.
        /// </summary>
        public new SolidColorBrush Background
        {
            get { return (SolidColorBrush)GetValue(BackgroundProperty); }
            set
            {
                SetValue(BackgroundProperty, value);
                // Before the template is applied, mainBackground is null, and OnApplyTemplate
                // applies the tint later.
                if (mainBackground != null && Background != null)
                {
                    RadialGradientBrush r = mainBackground.Background as RadialGradientBrush;
                    // Assumes the border's background is a RadialGradientBrush with at least one
                    // stop. For example, a background of (R,G,B) = (0,128,255) gives the stop
                    // ARGB(207,0,128,255), about 81% opaque.
                    r.GradientStops[0].Color = Color.FromArgb(bkfocusAlpha, Background.Color.R, Background.Color.G, Background.Color.B);
                }
            }
        }

        const byte bkfocusAlpha = 207;

        
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose = GetTemplateChild("btnClose") as ButtonBase;
            if (btnClose != null)
                btnClose.Click += new RoutedEventHandler((s, e) => { DialogResult = true; });
            txtLastException = GetTemplateChild("txtLastException") as TextBox;
            if (txtLastException != null)
                txtLastException.IsTabStop = hasError;
            mainBackground = GetTemplateChild("MainBackground") as Border;

            if (mainBackground != null && Background != null)
            {
                RadialGradientBrush r = mainBackground.Background as RadialGradientBrush;
                r.GradientStops[0].Color = Color.FromArgb(bkfocusAlpha, Background.Color.R, Background.Color.G, Background.Color.B);
            }
            // Focus moves to the window and then to the close button, so keys such as Escape reach
            // the KeyUp handler without a click first.
            Focus();
            if (btnClose != null)
                btnClose.Focus();
        }
    }
}
