/*
 * Connects the window's buttons to a drawing board's save, load, undo, redo and clear calls, and
 * fills a mode picker with the DrawingMode values.
 */
using System;
using System.Windows;
using OBREREN.Toolkit.UI.WPF.Controls;

namespace DrawingBoardExample
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Enum.GetValues lists every DrawingMode member, so a new mode shows up in the picker
            // with no code change; Line is preselected.
            modeBox.ItemsSource = Enum.GetValues(typeof(DrawingMode));
            modeBox.SelectedItem = DrawingMode.Line;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            board.SaveShowDialog();
        }

        private void OnLoadClick(object sender, RoutedEventArgs e)
        {
            board.LoadShowDialog(false);
        }

        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            board.Undo();
        }

        private void OnRedoClick(object sender, RoutedEventArgs e)
        {
            board.Redo();
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            board.Clear();
        }
    }
}
