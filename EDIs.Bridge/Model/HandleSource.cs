/*
 * Exposes a native window's current title text for data binding. Assigning a different handle to
 * HWnd raises a change notification for Value. Value reads the text afresh through User32 on every
 * get. Refresh raises the same notification so bound views re-read the text after the window
 * changes it.
 */
using EDIs.Bridge.Interop;
using System;
using System.ComponentModel;
using System.Text;

namespace EDIs.Bridge.Model
{
    public class HandleSource : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private IntPtr hWnd;
        public IntPtr HWnd
        {
            get { return hWnd; }
            set
            {
                if (hWnd != value)
                {
                    hWnd = value;
                    RefreshElement();

                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("Value"));
                }
            }
        }

        public string Value
        {
            get
            {
                // A zero handle yields null, not an empty string.
                if (hWnd != IntPtr.Zero)
                {
                    int maxLength = User32.GetWindowTextLength(hWnd);
                    // Adds one slot for the terminating null: a 5-character title gets capacity 6,
                    // so all five characters are copied.
                    StringBuilder builder = new StringBuilder(maxLength + 1);
                    User32.GetWindowText(hWnd, builder, builder.Capacity);
                    return builder.ToString();
                }
                else
                    return null;
            }
        }

        public OBREREN.Toolkit.Config.Element ConfigurationElement
        {
            get;
            set;
        }

        private void RefreshElement()
        {
        }        

        public void Refresh()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Value"));
        }

    }
}
