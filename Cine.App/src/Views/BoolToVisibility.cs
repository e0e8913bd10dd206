/*
 * Converts a bound value into Visible or Collapsed for one-way WPF bindings, and a parameter of
 * "invert" flips the result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cine.App.Views;

/// <summary>
/// 真偽値を表示・非表示に変える変換器。
/// </summary>
public sealed class BoolToVisibility : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true counts as visible, so null or a non-bool value behaves like false; for
        // example, null with "invert" gives Visible.
        bool visible = value is true;
        // parameter が "invert" なら反転。
        if (parameter is string s && s.Equals("invert", StringComparison.OrdinalIgnoreCase))
            visible = !visible;
        // Collapsed rather than Hidden, so a hidden element takes no layout space.
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Only one-way bindings are supported; writing back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
