using System;
using System.Globalization;
using System.Windows.Data;

namespace BrareLor.Viewer
{
    /// <summary>
    /// One-way: a column name gives the tooltip of its row heading.
    /// </summary>
    internal sealed class ColumnTipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "Column " + value + ". Double-click to rename the heading the panel shows for it.";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
