/*
 * Code-behind for a user control loaded from Spinner.xaml that exposes SpinnerSize as a dependency
 * property, so markup can bind or style it.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoNex.Controls
{
	/// <summary>
	///     Interaction logic for Spinner.xaml
	/// </summary>
	public partial class Spinner : UserControl
	{
		public int SpinnerSize
		{
			get
			{
				return (int)GetValue(SpinnerSizeProperty);
			}

			set
			{
				SetValue(SpinnerSizeProperty, value);
			}
		}

		/// <summary>
		/// Registered without metadata, so the default value is 0.
		/// </summary>
		public static readonly DependencyProperty SpinnerSizeProperty =
			DependencyProperty.Register("SpinnerSize", typeof(int), typeof(Spinner));

		public Spinner()
		{
			InitializeComponent();
		}
	}
}
