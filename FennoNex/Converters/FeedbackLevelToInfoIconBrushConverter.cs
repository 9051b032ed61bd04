using System.Globalization;
using System.Windows.Media;
using System;
using System.Windows.Data;

namespace FennoNex.Converters
{
    /// <summary>
    /// Class that allows the conversion of a feedback level to brush in Info icons
    /// </summary>
    public class FeedbackLevelToInfoIconBrushConverter : IValueConverter
    {
        /// <summary>
        /// These are the icon counterparts of the FeedbackLevelToBrushConverter colors. Both
        /// converters use the same level keys, so a new level must be added to both.
        /// </summary>
        static readonly SolidColorBrush ErrorBrush = new SolidColorBrush(Color.FromRgb(255, 138, 138));  // Brighter Red
        static readonly SolidColorBrush WarningBrush = new SolidColorBrush(Color.FromRgb(250, 154, 57)); // Brighter Orange
        static readonly SolidColorBrush InfoBrush = new SolidColorBrush(Color.FromRgb(153, 153, 153)); // Soft Gray
        static readonly SolidColorBrush DefaultBrush = new SolidColorBrush(Color.FromRgb(153, 153, 153)); // Same Gray, avoids a weird black 
        /// <summary>
        /// Method executed when the converter is called
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is exact and case-sensitive. Null or a non-string value gets DefaultBrush.
            SolidColorBrush brush = (value as string) switch
            {
                "error" => ErrorBrush,
                "warning" => WarningBrush,
                "info" => InfoBrush,
                _ => DefaultBrush
            };

            return brush;
        }

        /// <summary>
        /// Method executed when the converter is called. This method sets the value back with their original data type
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings using this converter must be one-way, because converting back throws.
            throw new NotSupportedException();
        }
    }
}
