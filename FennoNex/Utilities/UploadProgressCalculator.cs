using System;
using System.Globalization;

namespace FennoNex.Utilities
{
    /// <summary>
    /// Pure helpers for turning upload byte counts into the figures the progress UI displays.
    /// </summary>
    public static class UploadProgressCalculator
    {
        /// <summary>
        /// The percentage complete (0–100) for <paramref name="bytesTransferred"/> out of
        /// <paramref name="totalBytes"/>, preserving fractional precision.
        /// </summary>
        /// <remarks>
        /// Returns 0 when the total is unknown (≤ 0), so a zero-length body cannot raise
        /// DivideByZeroException and the bar simply stays at the start until bytes are known.
        /// </remarks>
        public static double CalculatePercent(long bytesTransferred, long totalBytes)
        {
            if (totalBytes <= 0)
                return 0;

            // Clamping keeps the result within 0–100 even for overshooting or negative byte
            // counts, e.g. 1,500 of 1,000 bytes gives 100.
            return Math.Clamp(bytesTransferred, 0, totalBytes) / (double)totalBytes * 100;
        }

        /// <summary>
        /// The <c>"x.xx / y.yy MB"</c> text shown beside the upload progress bar.
        /// </summary>
        /// <remarks>
        /// Formatted with <see cref="CultureInfo.InvariantCulture"/> so the decimal separator is
        /// always '.'.
        /// </remarks>
        public static string FormatProgressText(long bytesTransferred, long totalBytes)
        {
            // A negative total is treated as 0, so the text shows "0.00 / 0.00 MB" rather than
            // negative sizes.
            long safeTotal = Math.Max(0, totalBytes);
            // Uses binary megabytes: 1,572,864 bytes shows as 1.50.
            double transferredMb = Math.Clamp(bytesTransferred, 0, safeTotal) / (1024.0 * 1024.0);
            double totalMb = safeTotal / (1024.0 * 1024.0);

            return string.Format(CultureInfo.InvariantCulture, "{0:F2} / {1:F2} MB", transferredMb, totalMb);
        }
    }
}
