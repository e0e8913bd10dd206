/*
 * Shows an element only when its bound value is a string containing a non-whitespace character;
 * one-way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cine.App.Views;

/// <summary>
/// 空でない文字列なら表示する変換器。
/// </summary>
public sealed class NotEmptyToVisibility : IValueConverter
{
    /// <summary>
    /// A non-string value becomes null through the as cast, so it collapses; "   " collapses as
    /// well.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
