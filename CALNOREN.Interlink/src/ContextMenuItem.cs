/*
 * Defines an abstract menu entry with display text, an optional image, and delegates that run the
 * entry and report whether it is enabled. The constructor installs a no-op Execute and an
 * always-true CanExecute, so a new item can run without setup. Changing Text raises
 * PropertyChanged.
 */
using System;
using System.Windows.Media;
using System.ComponentModel;

namespace CALNOREN.Interlink
{
    public abstract class ContextMenuItem : INotifyPropertyChanged
    {
        public ContextMenuItem()
        {
            Execute = DefaultExecute;
            CanExecute = DefaultCanExecute;
        }

        string _text;
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
                OnPropertyChanged("Text");
            }
        }

        public ImageSource Image { get; set; }
        public Action Execute { get; set; }
        public Func<bool> CanExecute { get; set; }

        public override string ToString()
        {
            return "[" + GetType().Name + "] " + Text;
        }

        /// <summary>
        /// Runs Execute only when it is set, because the public setter can replace the default with
        /// null. CanExecute is not checked here.
        /// </summary>
        internal void FireClickAndExecute()
        {
            if (Execute != null)
                Execute();
        }

        bool DefaultCanExecute()
        {
            return true;
        }

        void DefaultExecute()
        {
        }

        #region InotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string prop)
        {
            // Copies the event to a local first, so a handler removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(prop));
        }
        #endregion
    }
}
