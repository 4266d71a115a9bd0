/*
 * Fetches an application resource as T; returns default(T) when there is no application, no entry,
 * or a non-T value.
 */
using Avalonia;
using Avalonia.Controls;

namespace Pellefen;

public static class ResourceHelper
{
    public static T? TryGetResource<T>(string key)
    {
        T? result = default(T);
        object? value;
        if (Application.Current != null && Application.Current.TryFindResource(key, out value) && value != null && value is T)
        {
            result = (T)value;
        }

        return result;
    }
}
