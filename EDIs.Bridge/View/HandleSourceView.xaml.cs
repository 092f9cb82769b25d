using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using EDIs.Bridge.Model;

namespace EDIs.Bridge.View
{
    /// <summary>
    /// Reads the text of the window whose handle the user types, through a HandleSource.
    /// </summary>
    public partial class HandleSourceView : UserControl
    {
        private readonly HandleSource handleSource = new HandleSource();

        public HandleSourceView()
        {
            InitializeComponent();
            DataContext = handleSource;
        }

        private void OnReadClick(object sender, RoutedEventArgs e)
        {
            long handle;

            // An empty or unreadable field leaves handle at 0: no window is read.
            long.TryParse(handleText.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle);

            handleSource.HWnd = new IntPtr(handle);
            handleSource.Refresh();
        }
    }
}
