/*
 * Tells single clicks from double clicks on a control. HandleClick is attached to a mouse button
 * event. A first click sets a flag and starts a thread that sleeps for Timeout milliseconds. A
 * second click in that window clears the flag and raises DoubleClick at once. If no second click
 * comes, the sleeping thread raises Click through the control's dispatcher. The Clicked and Timer
 * state is shared between the UI and timer threads under a lock on the instance.
 */
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;

namespace CALNOREN.Interlink
{
    public sealed class MouseClickManager
    {
        public event MouseButtonEventHandler Click;
        private void OnClick(object sender, MouseButtonEventArgs e)
        {
            MouseButtonEventHandler handler = Click;
            // This runs on the timer thread, so Click is marshalled to the control's UI thread and
            // queued rather than run inline.
            if (handler != null) Control.Dispatcher.BeginInvoke(handler, new object[] { sender, e });
        }

        public event MouseButtonEventHandler DoubleClick;
        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MouseButtonEventHandler handler = DoubleClick;
            // DoubleClick runs synchronously on the thread that called HandleClick.
            if (handler != null) handler(sender, e);
        }

        /// <summary>
        /// The default double-click window is 300 ms.
        /// </summary>
        public MouseClickManager(Control control) : this(control, 300) { }
        public MouseClickManager(Control control, int timeout)
        {
            Clicked = false;
            Control = control;
            Timeout = timeout;
        }

        private bool Clicked { get; set; }
        private Thread Timer { get; set; }
        public Control Control { get; set; }
        public int Timeout { get; set; }

        public void HandleClick(object sender, MouseButtonEventArgs e)
        {
            lock (this)
            {
                if (Clicked)
                {
                    Clicked = false;
                    OnDoubleClick(sender, e);
                }
                else
                {
                    Clicked = true;
                    // Each first click starts its own thread that sleeps for Timeout and then
                    // fires Click, unless a second click has cleared the flag or a later first
                    // click has started a newer thread by then.
                    (Timer = new Thread(ResetThread)).Start(e);
                }
            }
        }

        private void ResetThread(object state)
        {
            // Timeout is read when the thread starts sleeping, so a change takes effect from the
            // next first click.
            Thread.Sleep(Timeout);
            lock (this)
            {
                if (Clicked && Timer == Thread.CurrentThread)
                {
                    Clicked = false;
                    // The sender passed on is this manager, not the element that raised the
                    // original click.
                    OnClick(this, (MouseButtonEventArgs)state);
                }
            }
        }
    }
}
