/*
 * Converts between int and string for WPF bindings. Convert gives the number's text, or an empty
 * string for any non-int value. ConvertBack parses text back to an int.
 */
using System;
using System.Windows.Data;

namespace PseudorandomForRhino.Views
{
    public class IntToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert int to string
            if (value is int intValue)
            {
                return intValue.ToString();
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert string back to int
            if (value is string stringValue && int.TryParse(stringValue, out int result))
            {
                return result;
            }
            // Null, non-string and unparsable text such as "12a" or "" all land here.
            return -1; // Default to Auto if conversion fails
        }
    }
}
