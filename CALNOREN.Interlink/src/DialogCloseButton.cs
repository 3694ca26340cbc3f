/*
 * A close button whose look is switched from inside the assembly between focused and unfocused
 * states. It does this by changing the opacity of a shade border and the gray tone of another
 * border, both taken from its template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace CALNOREN.Interlink
{
    public sealed class DialogCloseButton : Button
    {
        private Border shader;
        private Border buttonColor;
        private byte focusedBorderA = 159;
        /// <summary>
        /// Never assigned, so it keeps the byte default of 0: the focused border is (159, 0, 0, 0),
        /// darker than the unfocused (159, 112, 112, 112).
        /// </summary>
        private byte focusedBorderRGB;
        private byte unfocusedBorderA = 159;
        private byte unfocusedBorderRGB = 112;

        public DialogCloseButton()
            : base()
        {
            DefaultStyleKey = typeof(DialogCloseButton);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Either part may be missing from the template; the appearance methods then skip it.
            shader = GetTemplateChild("Shade") as Border;
            buttonColor = GetTemplateChild("ButtonColor") as Border;
        }

        internal void SetFocusedAppearance()
        {
            if (shader != null)
            {
                shader.Opacity = 1;
            }

            if (buttonColor != null)
            {
                buttonColor.BorderBrush = new SolidColorBrush(Color.FromArgb(focusedBorderA, focusedBorderRGB, focusedBorderRGB, focusedBorderRGB));
            }
        }

        internal void SetUnfocusedAppearance()
        {
            if (shader != null)
            {
                shader.Opacity = 0;
            }

            if (buttonColor != null)
            {
                buttonColor.BorderBrush = new SolidColorBrush(Color.FromArgb(unfocusedBorderA, unfocusedBorderRGB, unfocusedBorderRGB, unfocusedBorderRGB));
            }
        }
    }
}
