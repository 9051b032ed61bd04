using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FennoNex.Converters
{
    /// <summary>
    /// Class that allows the conversion of a warning with their respective level to a brush
    /// </summary>
    public class FeedbackLevelToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Void constructor
        /// </summary>
        public FeedbackLevelToBrushConverter() { }

        /// <summary>
        /// These brushes are static, so every converter instance and binding shares them.
        /// </summary>
        static readonly SolidColorBrush ErrorBrush = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Bootstrap Danger
        static readonly SolidColorBrush WarningBrush = new SolidColorBrush(Color.FromRgb(245, 124, 0));
        static readonly SolidColorBrush InfoBrush = new SolidColorBrush(Color.FromRgb(173, 173, 173));
        /// <summary>
        /// This is the same gray as InfoBrush, so unknown levels look like info.
        /// </summary>
        static readonly SolidColorBrush DefaultBrush = new SolidColorBrush(Color.FromRgb(173, 173, 173));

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
            // Matching is exact and case-sensitive. "Error", null or a non-string value all fall
            // through to the default gray.
            SolidColorBrush brush = (value as string) switch
            {
                "error" => ErrorBrush,   // Red for errors
                "warning" => WarningBrush, // Orange for warnings
                "info" => InfoBrush,     // Gray for info
                _ => DefaultBrush        // Gray as a fallback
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
            // Levels are display-only, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
