/*
 * Joins two bound strings as first (second), or shows only the second when the first is blank.
 * ConvertBack splits on the space, so the parentheses stay on the pieces.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Tallatix.Kodo.Core.Infrastructure.MultiValueConverters
{
    public class TextArrayToTextMultiConverter : IMultiValueConverter
    {
        private string _separator = " ";
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects at least two values; a value that is not a string is read as null. Example:
            // Disk and C: give Disk (C:), while a null first value gives just C:.
            if (string.IsNullOrWhiteSpace((values[0] as string)))
            {
                return (values[1] as string);
            }
            else
            {
                return (values[0] as string) + _separator + "(" + (values[1] as string) + ")";
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return ((string)value).Split(_separator[0]);
        }
    }
}
