/*
 * Resolves a resource key to its string form through the current application, returning the key
 * itself when no application exists, the lookup fails or the value is null.
 */
using Avalonia;
using Avalonia.Controls;

namespace Pellefen;

public static class DynamicResource
{
    public static string GetString(string resourceName)
    {
        // this is the default return
        var ret = resourceName;
        if (Application.Current is not null && Application.Current.TryFindResource(resourceName, out var res))
        {
            if (res is not null)
            {
                ret = res.ToString()!;
            }
        }

        return ret ?? string.Empty;
    }
}
