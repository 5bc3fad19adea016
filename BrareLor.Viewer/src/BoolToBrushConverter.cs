using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BrareLor.Viewer
{
    /// <summary>
    /// One-way: true gives the first brush, anything else the second.
    /// </summary>
    internal sealed class BoolToBrushConverter : IValueConverter
    {
        private readonly Brush _whenTrue;
        private readonly Brush _whenFalse;

        public BoolToBrushConverter(Brush whenTrue, Brush whenFalse)
        {
            _whenTrue = whenTrue;
            _whenFalse = whenFalse;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, any non-bool value or a binding that has not resolved yet all give the second
            // brush.
            return value is bool flag && flag ? _whenTrue : _whenFalse;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Use this only in one-way bindings; writing back throws.
            throw new NotSupportedException();
        }
    }
}
