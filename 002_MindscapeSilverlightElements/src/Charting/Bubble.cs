/*
 * A chart data point drawn as a bubble. It adds a bindable Size dependency property and an
 * IsNegative flag to the Cartesian data point it extends. It can be created empty or wrapped
 * around a data item, which then becomes its DataContext.
 */
using System.Windows.Controls;
using System.Windows;

namespace Mindscape.SilverlightElements.Charting
{
	/// <summary>
	/// Represents a point of data in a <see cref="BubbleSeries">BubbleSeries</see> of a <see cref="Chart">Chart</see>,
	/// where the data point displays as a bubble.
	/// </summary>
	public class Bubble : CartesianDataPoint
	{
		#region Private Members


		// Properties

		#region Property IsNegative
		bool _isNegative;
		/// <summary>
		/// Readable by anyone but set only from code in this assembly.
		/// </summary>
		public bool IsNegative
		{
			get { return _isNegative; }
			internal set { _isNegative = value; }
		}
		#endregion


		#endregion


		#region Dependency Property Size
		/// <summary>
		/// With no default value given, Size starts at 0.0, the default for double.
		/// </summary>
		public static readonly DependencyProperty SizeProperty =
			DependencyProperty.Register(
				"Size",
				typeof(double),
				typeof(Bubble),
				new PropertyMetadata(OnSizeChanged));

		/// <summary>
		/// Gets or sets the bubble size of this Bubble.
		/// </summary>
		public double Size
		{
			get { return (double)GetValue(SizeProperty); }
			set { SetValue(SizeProperty, value); }
		}

		/// <summary>
		/// The cast holds because the callback is registered only for Bubble.
		/// </summary>
		private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((Bubble)d).OnSizeChanged();
		}

		private void OnSizeChanged()
		{
		}
		#endregion


		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Bubble">Bubble</see> class.
		/// </summary>
		public Bubble()
		{
			DefaultStyleKey = typeof(Bubble);
		}


		/// <summary>
		/// Chains to the public constructor so the style key is set, then makes the data item the
		/// DataContext so template bindings resolve against it.
		/// </summary>
		internal Bubble(object data)
			: this()
		{
			DataContext = data;
		}
		#endregion
	}
}
