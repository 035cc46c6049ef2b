/*
 * Maps a bound value to Visibility, where only a boxed true collapses the element and null, false
 * or any non-boolean value leaves it visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Garvira.Launcher.Controls
{
	/// <summary>Collapsed when TRUE — the inverse of a BooleanToVisibility, for toggles.</summary>
	public sealed class InverseBoolVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			=> value is true ? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// Returning Binding.DoNothing means a two-way binding never writes anything back to its
		/// source.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			=> Binding.DoNothing;
	}
}
