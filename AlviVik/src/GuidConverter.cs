/*
 * A binding converter that shows a Guid as text in the default hyphenated form; converting back
 * throws.
 */
using System;
using Xamarin.Forms;
namespace AlviVik
{
    public class GuidConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws if the bound value is null or not a Guid.
            var val = (Guid)value;

            return val.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("GuidConverter is one-way");
        }
    }
}
