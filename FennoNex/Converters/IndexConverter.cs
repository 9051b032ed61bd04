using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace FennoNex.Converters
{
    /// <summary>
    /// Class that allows the increment of indexes in the UI
    /// </summary>
    public class IndexConverter : IValueConverter
    {
        /// <summary>
        /// Void constructor
        /// </summary>
        public IndexConverter() { }

        /// <summary>
        /// Method executed when the index converter is called
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding must pass the ListViewItem container itself, not the data item, or this
            // cast throws.
            ListViewItem item = (ListViewItem)value;
            // The item must sit inside a ListView; otherwise listView is null.
            ListView listView = ItemsControl.ItemsControlFromItemContainer(item) as ListView;
            // The container index is zero-based, so the first row shows "1". A container that
            // isn't found gives -1, which shows as "0".
            return (listView.ItemContainerGenerator.IndexFromContainer(item) + 1).ToString();
        }

        /// <summary>
        /// Method executed when the index converter is called back during values processing
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Row numbers are display-only, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
