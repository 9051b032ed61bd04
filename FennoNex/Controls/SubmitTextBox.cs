using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace FennoNex.Controls
{
	/// <summary>
	/// TextBox that is configured to submit its data on Enter.
	/// </summary>
	public class SubmitTextBox : TextBox
	{
		public SubmitTextBox()
		{
			PreviewKeyDown += SubmitTextBox_PreviewKeyDown;
		}

		/// <summary>
		/// The binding source is pushed on Enter whatever the binding's UpdateSourceTrigger is;
		/// with no binding, nothing happens.
		/// </summary>
		private void SubmitTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				BindingExpression be = this.GetBindingExpression(TextProperty);

				be?.UpdateSource();
			}
		}
	}
}
