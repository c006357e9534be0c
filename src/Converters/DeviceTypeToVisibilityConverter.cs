/*
 * A binding converter from DeviceType to bool: true only for ManuallyAdded; AutoScanned, null or
 * any value that is not a DeviceType gives false, and converting back always throws
 * NotSupportedException.
 */
using MauiApp1.Model;
using System.Globalization;

namespace MauiApp1.Converters
{
    /// <summary>
    /// Only manually added devices show the delete button.
    /// </summary>
    public class DeviceTypeToVisibilityConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is DeviceType type && type == DeviceType.ManuallyAdded;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
