using System;
using System.Globalization;
using System.Windows.Data;

namespace OBREREN.Toolkit.UI.WPF.Controls
{
    /// <summary>
    /// The measure (ConverterParameter once fixed, else the second value Calcul while drawing)
    /// times the first value MeasureRatioTransform; the binding's StringFormat adds the unit.
    /// </summary>
    public class MeasureConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double measure = (parameter != null) ? (double) parameter : (double) values[1];
            return measure * (double) values[0];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
