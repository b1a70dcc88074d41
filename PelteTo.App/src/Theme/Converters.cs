/*
 * Value converters for bindings: one maps null or empty text to a collapsed visibility, one looks
 * up an application resource by a string key, and one shortens long strings in the middle. None of
 * them converts back.
 */
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace PelteTo.App.Theme;

/// <summary>Collapses null or empty values; anything else is visible.</summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is null or "" ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class ResourceKeyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key)
            return null;
        // Non-string values give null, and TryFindResource also yields null when no resource has
        // that key.
        return Application.Current.TryFindResource(key);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Middle-ellipsis truncation: long text keeps both its start and its end.</summary>
public sealed class MiddleTrimConverter : IValueConverter
{
    const int MaxChars = 28;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string s || s.Length <= MaxChars)
            return value!;
        var head = s[..14];
        // A 40-character string becomes its first 14 characters, the ellipsis and its last 13, so
        // the result is exactly MaxChars long (14 + 1 + 13 = 28).
        var tail = s[^(MaxChars - 15)..];
        return head + "…" + tail;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
