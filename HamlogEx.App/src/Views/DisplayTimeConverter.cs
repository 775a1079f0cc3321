/*
 * One-way converter. A DateTime value goes through TimeDisplay.ToDisplay and is formatted with the
 * converter parameter as the format string in the invariant culture. Any other value passes
 * through unchanged, and ConvertBack leaves the source untouched.
 */
using System.Globalization;
using System.Windows.Data;
using HamlogEx.App.Services;

namespace HamlogEx.App.Views;

/// <summary>UTC の日時を表示用の時刻 (<see cref="TimeDisplay"/>) に直し、ConverterParameter の書式で文字列にする。</summary>
public sealed class DisplayTimeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime utc
            ? TimeDisplay.ToDisplay(utc).ToString(parameter as string, CultureInfo.InvariantCulture)
            : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
