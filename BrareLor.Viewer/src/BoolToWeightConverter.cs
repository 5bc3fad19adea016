using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrareLor.Viewer
{
    /// <summary>
    /// One-way: true gives semibold, anything else normal.
    /// </summary>
    internal sealed class BoolToWeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-bool value gives Normal.
            return value is bool flag && flag ? FontWeights.SemiBold : FontWeights.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Use this only in one-way bindings.
            throw new NotSupportedException();
        }
    }
}
