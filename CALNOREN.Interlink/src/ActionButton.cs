/*
 * A sealed Button subclass that looks up its default template by its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace CALNOREN.Interlink
{
    public sealed class ActionButton : Button
    {
        public ActionButton()
        {
            this.DefaultStyleKey = typeof(ActionButton);
        }
    }
}
