using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoNex.Controls
{
    /// <summary>
    /// Class that allows adjusting the mouse wheel scroll speed of a scroll viewer
    /// </summary>
    public static class ScrollSpeedBehavior
    {
        /// <summary>
        /// Dependency property that indicates the scroll factor
        /// </summary>
        public static readonly DependencyProperty ScrollFactorProperty =
            DependencyProperty.RegisterAttached(
                "ScrollFactor",
                typeof(double),
                typeof(ScrollSpeedBehavior),
                new PropertyMetadata(1.0, OnScrollFactorChanged));
        /// <summary>
        /// Numeric method that gets the scroll factor
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static double GetScrollFactor(DependencyObject obj) => (double)obj.GetValue(ScrollFactorProperty);
        /// <summary>
        /// Method that sets the value of the scroll factor
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetScrollFactor(DependencyObject obj, double value) => obj.SetValue(ScrollFactorProperty, value);

        /// <summary>
        /// Method executed when the scroll factor changes
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnScrollFactorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a ScrollViewer reacts. On other elements the factor is stored but has no
            // effect.
            if (d is ScrollViewer scrollViewer)
            {
                // Detaching first means repeated changes never attach the handler twice. Removing
                // a handler that isn't attached does nothing.
                scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
                // At exactly 1.0 the handler stays detached, and the ScrollViewer's default wheel
                // scrolling applies.
                if ((double)e.NewValue != 1.0)
                {
                    scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
                }
            }
        }
        /// <summary>
        /// Method executed when the mouse scrolls on mouse preview
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                double scrollFactor = GetScrollFactor(scrollViewer); // Read from attached property
                // One wheel notch down gives a Delta of -120. With a factor of 2.0 the offset
                // grows by 120 × 2 / 3 = 80.
                double newOffset = scrollViewer.VerticalOffset - (e.Delta * scrollFactor / 3.0);
                scrollViewer.ScrollToVerticalOffset(newOffset);
                // Marking the event handled stops the ScrollViewer from also applying its own
                // wheel scroll.
                e.Handled = true; // Prevent default behavior
            }
        }
    }

}
