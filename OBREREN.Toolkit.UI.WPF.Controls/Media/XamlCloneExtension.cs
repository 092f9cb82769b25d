using System.Windows;
using System.Windows.Markup;

namespace OBREREN.Toolkit.WPF.Media
{
    public static class XamlCloneExtension
    {
        /// <summary>
        /// Copy of the element made through XamlWriter and XamlReader: bound properties keep
        /// their current value.
        /// </summary>
        public static T XamlClone<T>(this T element) where T : FrameworkElement
        {
            return (T) XamlReader.Parse(XamlWriter.Save(element));
        }
    }
}
