/*
 * A binding converter that shows a device name as it is, or a placeholder when the name is null,
 * empty or only whitespace; converting back throws.
 */
using System;
using Xamarin.Forms;
namespace AlviVik
{
    public class EmptyStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value casts to null and gets the placeholder; a value that is not a string
            // throws here.
            var str = (string)value;

            if (!string.IsNullOrWhiteSpace(str))
                return str;

            return "<un-named device>";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("EmptyStringConverter is one-way");
        }
    }
}
