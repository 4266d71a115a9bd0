/*
 * Avalonia binding converter that turns a value into display text by looking up an application
 * resource keyed on the value's type, or on type and member for enums, and falls back to the
 * value's own ToString text.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Pellefen.Converters;

public class TypeDynamicResourceStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = "";
        var defaultValue = "";

        if (value != null)
        {
            // Enum values get one key per member (member X of enum E looks up "E_X"). Any other
            // type uses its type name alone, so every value of that type shares one resource.
            if (value is Enum)
            {
                key = value.GetType().Name + "_" + value;
                defaultValue = value.ToString();
            }
            else
            {
                key = value.GetType().Name;
                defaultValue = value.ToString();
            }
        }

        if (
            Application.Current != null &&
            Application.Current.TryFindResource(key,
                out var resValue) &&
            resValue != null
        )
        {
            // A found resource replaces the fallback text; a resource that exists but is null
            // keeps the fallback.
            defaultValue = resValue.ToString();
        }

        return defaultValue;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}
