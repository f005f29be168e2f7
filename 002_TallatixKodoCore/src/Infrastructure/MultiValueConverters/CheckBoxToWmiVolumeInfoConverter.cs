/*
 * Passes the bound values on as a shallow copy of the array, so the target gets its own array
 * holding the current values; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Tallatix.Kodo.Core.Infrastructure.MultiValueConverters

{
    public class CheckBoxToWmiVolumeInfoConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Clone();
            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
