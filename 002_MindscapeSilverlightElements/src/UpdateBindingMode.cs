/*
 * Provides an attached boolean that, when set to true on a TextBox, pushes the Text binding to its
 * source on every text change instead of waiting for the binding's usual trigger. Setting the
 * value runs the change callback, which hooks or unhooks one shared static TextChanged handler.
 * That handler finds the Text binding and calls UpdateSource. Any other kind of object stores the
 * value and nothing else happens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Mindscape.SilverlightElements
{
	/// <summary>
	/// Used when binding, to denote when text should change.
	/// Calling a text's BindingExpression.UpdateSource() will cause its
	/// text property to update its dependency properties.
	/// </summary>
	public class UpdateBindingMode
	{
		/// <summary>
		/// Set's a text's PropertyChanged to obj
		/// </summary>
		/// <param name="obj">Object that we set the text's PropertyChanged</param>
		public static void SetPropertyChanged(DependencyObject obj, bool value)
		{
			// Setting true on a TextBox starts the per-keystroke source updates, and setting false
			// stops them.
			obj.SetValue(PropertyChangedProperty, value);
		}
		/// <summary>
		/// Returns the PropertyChanged property of the parameter
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static bool GetPropertyChanged(DependencyObject obj)
		{
			return (bool)obj.GetValue(PropertyChangedProperty);
		}

		/// <summary>
		/// Either includes or excludes event handler OnTextChanged depending on value
		/// If text is added to the property PropertyChanged object the event will
		/// be included and vice versa.
		/// </summary>
		/// <param name="obj">The dependency object property that was set or unset for this UpdateBindingMode instance</param>
		/// <param name="e">Provides data for when the Property Changed has been added or removed</param>
		private static void OnPropertyChangedPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			// obj needs to be a TextBox type. If not, do not continue
			TextBox textBox = obj as TextBox;

			if (textBox != null)
			{
				// If a text is going to be added to the
				// event handler, add OnTextChanged
				if ((bool)e.NewValue)
				{
					// The change callback runs only when the value actually changes, so setting
					// true twice does not subscribe the handler twice.
					textBox.TextChanged += OnTextChanged;
				}

				// otherwise remove it
				else
				{
					textBox.TextChanged -= OnTextChanged;
				}
			}
		}

		/// <summary>
		/// Updates the TextBox's bindind expression to the text's text
		/// </summary>
		/// <param name="sender">The text whose expressions will be update</param>
		private static void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox textBox = sender as TextBox;

			// textBox needs to be a text type
			if (textBox != null)
			{
				// Only the binding on the Text property is pushed, and a TextBox with no binding
				// there is left alone.
				BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);

				// bindingExpression not null 
				if (be != null)
				{
					be.UpdateSource();
				}
			}
		}

		/// <summary>
		/// PropertyChanged property that can be added to a text type
		/// </summary>
		public static readonly DependencyProperty PropertyChangedProperty =
		DependencyProperty.RegisterAttached(
			"PropertyChanged",
			typeof(bool),
			typeof(UpdateBindingMode),
			new PropertyMetadata(false, OnPropertyChangedPropertyChanged));
	}
}
