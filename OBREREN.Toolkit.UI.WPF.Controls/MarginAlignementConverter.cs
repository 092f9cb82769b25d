/*
 * Scales a fractional Thickness by an element's measured width and height to give an absolute
 * margin.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OBREREN.Toolkit.UI.WPF.Controls
{
    /// <summary>
    /// [ActualWidth, ActualHeight] times the fractional Thickness given as ConverterParameter.
    /// </summary>
    public class MarginAlignementConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects values[0] as width and values[1] as height, both doubles, and the parameter as a
        /// Thickness; for example, margin 0.1,0.2,0,0 on a 200 by 50 element gives 20,10,0,0.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double width        = (double) values[0];
            double height       = (double) values[1];
            Thickness margin    = (Thickness) parameter;

            return new Thickness(margin.Left * width, margin.Top * height, margin.Right * width, margin.Bottom * height);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
