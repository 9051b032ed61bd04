using System;
using System.Linq;

namespace FennoNex.Utilities
{
    /// <summary>
    /// Static converter logic that can be tested independently of the UI framework.
    /// </summary>
    public static class ConverterLogic
    {
        /// <summary>
        /// Converts a boolean value to its opposite.
        /// </summary>
        public static bool InvertBool(bool value)
        {
            return !value;
        }

        /// <summary>
        /// Checks if a collection count is greater than zero (visible when count > 0).
        /// </summary>
        public static bool IsCountVisible(int count, bool invert = false)
        {
            bool result = count > 0;
            return invert ? !result : result;
        }

        /// <summary>
        /// Checks if a string is not null and not whitespace.
        /// </summary>
        public static bool IsStringVisible(string? value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Returns an RGB color (as byte tuple) for a feedback item's level.
        /// </summary>
        public static (byte R, byte G, byte B) FeedbackLevelToColor(string level)
        {
            // Levels match exactly and case-sensitively; any unknown level gets the info grey.
            return level switch
            {
                "error" => (220, 53, 69),
                "warning" => (245, 124, 0),
                "info" => (173, 173, 173),
                _ => (173, 173, 173)
            };
        }

        /// <summary>
        /// Returns the info icon color (as byte tuple) for a feedback item's level.
        /// </summary>
        public static (byte R, byte G, byte B) FeedbackLevelToInfoIconColor(string level)
        {
            return level switch
            {
                "error" => (255, 138, 138),
                "warning" => (250, 154, 57),
                "info" => (153, 153, 153),
                _ => (153, 153, 153)
            };
        }

        /// <summary>
        /// Calculates the progress bar width given a percentage and total width.
        /// </summary>
        public static double CalculateProgressWidth(double percent, double totalWidth)
        {
            // Clamps to [0, totalWidth], so 150% fills the bar and negative percentages give 0. A
            // negative totalWidth always yields 0.
            return Math.Max(0, Math.Min(totalWidth, totalWidth * percent / 100));
        }

        /// <summary>
        /// Converts a multi-bool array to a single bool using AND logic.
        /// </summary>
        public static bool AllTrue(params bool[] values)
        {
            // An empty array gives true.
            foreach (var v in values)
            {
                if (!v) return false;
            }
            return true;
        }

        /// <summary>
        /// Converts a multi-bool array to a single bool using OR logic.
        /// </summary>
        public static bool AnyTrue(params bool[] values)
        {
            // An empty array gives false.
            foreach (var v in values)
            {
                if (v) return true;
            }
            return false;
        }
    }
}
