/*
 * Builds a view for a ViewModelBase by renaming its type, creating an instance and setting its
 * DataContext; names that don't resolve get a "Not Found" TextBlock.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Pellefen.ViewModels;

namespace Pellefen;

public class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null)
            return null;

        // Replace changes every occurrence, so Pellefen.ViewModels.MainViewModel becomes
        // Pellefen.Views.MainView.
        var name = data.GetType().FullName!.Replace("ViewModel", "View");
        Type type = Type.GetType(name);

        if (type != null)
        {
            Control control = (Control)Activator.CreateInstance(type)!;
            control.DataContext = data;
            return control;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
