/*
 * Opens a URI through a HyperlinkButton that is never shown. The static Navigate methods build an
 * instance with the target URI, plus "_blank" when a new window is wanted, and call OnClick to
 * start navigation without a user click.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
namespace CALNOREN.Interlink
{
    internal sealed class SafeNavigator : HyperlinkButton
    {
        /// <summary>
        /// The constructors are private, so instances exist only inside the static Navigate calls.
        /// </summary>
        SafeNavigator(Uri uri) : this(uri, false) { }
        SafeNavigator(Uri uri, bool newWindow)
        {
            this.NavigateUri = uri;
            // "_blank" makes the browser open the URI in a new window.
            if (newWindow) this.TargetName = "_blank";
        }
        public static void Navigate(Uri uri)
        {
            new SafeNavigator(uri).Navigate();
        }
        public static void Navigate(Uri uri, bool newWindow)
        {
            new SafeNavigator(uri, newWindow).Navigate();
        }
        void Navigate()
        {
            this.OnClick();
        }
        protected override void OnClick()
        {
            base.OnClick();
        }
    }
}
