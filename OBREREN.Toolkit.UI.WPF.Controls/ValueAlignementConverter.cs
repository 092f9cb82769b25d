using System;
using System.Globalization;
using System.Windows.Data;

namespace OBREREN.Toolkit.UI.WPF.Controls
{
    /// <summary>
    /// Board size (ActualWidth or ActualHeight) times the fraction given as ConverterParameter.
    /// </summary>
    public class ValueAlignementConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (double) value * (double) parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
