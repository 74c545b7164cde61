/*
 * A WPF user control that exposes three parallel groups of settings, named Bottom, Top and Pause.
 * Each group has a foreground brush plus an integer minimum, maximum and value. All of them are
 * stored as dependency properties, so bindings, styles or code can set them and change
 * notification comes from the property system. The constructor only loads the control's markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldeRo.Controls
{
	/// <summary>
	/// Interaction logic for DualProgressBar.xaml
	/// </summary>
	public partial class DualProgressBar : UserControl
	{
		public DualProgressBar()
		{
			// Loads and connects the compiled markup for this partial class. It must run before
			// any element declared in that markup is touched.
			InitializeComponent();
		}

		public Brush ProgressBarBottomForeground
		{
			// GetValue returns object. The cast holds because the registration restricts the
			// stored value to Brush.
			get { return (Brush)GetValue(ProgressBarBottomForegroundProperty); }
			set { SetValue(ProgressBarBottomForegroundProperty, value); }
		}

		/// <summary>
		/// A default given in PropertyMetadata is one object shared by every DualProgressBar that
		/// never sets this property, not a new brush per instance.
		/// </summary>
		public static readonly DependencyProperty ProgressBarBottomForegroundProperty =
			DependencyProperty.Register("ProgressBarBottomForeground", typeof(Brush), typeof(DualProgressBar), new PropertyMetadata(new SolidColorBrush(Colors.Gray)));


		public Brush ProgressBarTopForeground
		{
			get { return (Brush)GetValue(ProgressBarTopForegroundProperty); }
			set { SetValue(ProgressBarTopForegroundProperty, value); }
		}

		/// <summary>
		/// BrushConverter parses the hex color string into a brush once, when the type is
		/// initialized. The result is stored as the shared default.
		/// </summary>
		public static readonly DependencyProperty ProgressBarTopForegroundProperty =
			DependencyProperty.Register("ProgressBarTopForeground", typeof(Brush), typeof(DualProgressBar), new PropertyMetadata(new BrushConverter().ConvertFrom("#c44949")));



		public Brush ProgressBarPauseForeground
		{
			get { return (Brush)GetValue(ProgressBarPauseForegroundProperty); }
			set { SetValue(ProgressBarPauseForegroundProperty, value); }
		}

		/// <summary>
		/// Pause gets its own default color from the same kind of hex string, so each of the three
		/// groups starts with a distinct default brush.
		/// </summary>
		public static readonly DependencyProperty ProgressBarPauseForegroundProperty =
			DependencyProperty.Register("ProgressBarPauseForeground", typeof(Brush), typeof(DualProgressBar), new PropertyMetadata(new BrushConverter().ConvertFrom("#fee0b2")));




		public int ProgressBarBottomMinimum
		{
			get { return (int)GetValue(ProgressBarBottomMinimumProperty); }
			set { SetValue(ProgressBarBottomMinimumProperty, value); }
		}

		/// <summary>
		/// The registered name must match the wrapper property's name. XAML and bindings call
		/// GetValue and SetValue directly and skip the wrapper, so logic added to a wrapper setter
		/// would not run for them.
		/// </summary>
		public static readonly DependencyProperty ProgressBarBottomMinimumProperty =
			DependencyProperty.Register("ProgressBarBottomMinimum", typeof(int), typeof(DualProgressBar), new PropertyMetadata(0));



		public int ProgressBarBottomMaximum
		{
			get { return (int)GetValue(ProgressBarBottomMaximumProperty); }
			set { SetValue(ProgressBarBottomMaximumProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarBottomMaximumProperty =
			DependencyProperty.Register("ProgressBarBottomMaximum", typeof(int), typeof(DualProgressBar), new PropertyMetadata(100));



		/// <summary>
		/// No coerce or validation callback is registered. The value is stored as given, even when
		/// it lies outside the minimum and maximum, and with the defaults it starts at 0 of a 0 to
		/// 100 range.
		/// </summary>
		public int ProgressBarBottomValue
		{
			get { return (int)GetValue(ProgressBarBottomValueProperty); }
			set { SetValue(ProgressBarBottomValueProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarBottomValueProperty =
			DependencyProperty.Register("ProgressBarBottomValue", typeof(int), typeof(DualProgressBar), new PropertyMetadata(0));



		/// <summary>
		/// The Top range properties repeat the Bottom ones, with the same 0, 100 and 0 defaults.
		/// </summary>
		public int ProgressBarTopMinimum
		{
			get { return (int)GetValue(ProgressBarTopMinimumProperty); }
			set { SetValue(ProgressBarTopMinimumProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarTopMinimumProperty =
			DependencyProperty.Register("ProgressBarTopMinimum", typeof(int), typeof(DualProgressBar), new PropertyMetadata(0));



		public int ProgressBarTopMaximum
		{
			get { return (int)GetValue(ProgressBarTopMaximumProperty); }
			set { SetValue(ProgressBarTopMaximumProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarTopMaximumProperty =
			DependencyProperty.Register("ProgressBarTopMaximum", typeof(int), typeof(DualProgressBar), new PropertyMetadata(100));



		public int ProgressBarTopValue
		{
			get { return (int)GetValue(ProgressBarTopValueProperty); }
			set { SetValue(ProgressBarTopValueProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarTopValueProperty =
			DependencyProperty.Register("ProgressBarTopValue", typeof(int), typeof(DualProgressBar), new PropertyMetadata(0));


		public int ProgressBarPauseMinimum
		{
			get { return (int)GetValue(ProgressBarPauseMinimumProperty); }
			set { SetValue(ProgressBarPauseMinimumProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarPauseMinimumProperty =
			DependencyProperty.Register("ProgressBarPauseMinimum", typeof(int), typeof(DualProgressBar), new PropertyMetadata(0));



		public int ProgressBarPauseMaximum
		{
			get { return (int)GetValue(ProgressBarPauseMaximumProperty); }
			set { SetValue(ProgressBarPauseMaximumProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarPauseMaximumProperty =
			DependencyProperty.Register("ProgressBarPauseMaximum", typeof(int), typeof(DualProgressBar), new PropertyMetadata(100));



		/// <summary>
		/// Pause completes the third identical set, also defaulting to 0 within 0 to 100.
		/// </summary>
		public int ProgressBarPauseValue
		{
			get { return (int)GetValue(ProgressBarPauseValueProperty); }
			set { SetValue(ProgressBarPauseValueProperty, value); }
		}

		public static readonly DependencyProperty ProgressBarPauseValueProperty =
			DependencyProperty.Register("ProgressBarPauseValue", typeof(int), typeof(DualProgressBar), new PropertyMetadata(0));


	}
}
