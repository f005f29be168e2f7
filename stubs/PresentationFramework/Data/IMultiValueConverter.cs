// Stand-in for WPF's System.Windows.Data.IMultiValueConverter (PresentationFramework), which Mono
// does not have. Without it the core's converters cannot be loaded, and Entity Framework, which
// reads every type of the core while it builds the model, fails under Mono.
using System.Globalization;

namespace System.Windows.Data
{
    public interface IMultiValueConverter
    {
        object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);

        object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture);
    }
}
