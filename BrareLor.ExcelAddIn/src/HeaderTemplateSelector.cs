using System.Windows;
using System.Windows.Controls;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Gives a column header the plain text template unless the header is
    /// already a UIElement, which gets no template.
    /// </summary>
    internal sealed class HeaderTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate _textTemplate;

        /// <param name="textTemplate">The plain header, for headers that are not UI elements.</param>
        public HeaderTemplateSelector(DataTemplate textTemplate)
        {
            _textTemplate = textTemplate;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Returning null for a UIElement header lets it show itself rather than being wrapped
            // in the text template.
            return item is UIElement ? null : _textTemplate;
        }
    }
}
