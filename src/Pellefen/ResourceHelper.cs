using Avalonia;
using Avalonia.Controls;

namespace Pellefen;

public static class ResourceHelper
{
    public static T? TryGetResource<T>(string key)
    {
        T? result = default(T);
        object? value = null;
        if (Application.Current != null && Application.Current.TryFindResource(key, out value) && value != null && value is T)
        {
            T obj = (T)value;
            result = obj;
        }

        return result;
    }
}
