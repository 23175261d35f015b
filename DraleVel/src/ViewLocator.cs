using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DraleVel.ViewModels;

namespace DraleVel;

/// <summary>
/// Turns a view model into its view by name: <c>DraleVel.ViewModels.FooViewModel</c> is shown by
/// <c>DraleVel.Views.FooView</c> (pages) or <c>DraleVel.Controls.FooView</c> (prompts and panels),
/// both in the DraleVel.Features assembly. Data with no such view falls through to the other templates.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private static readonly string[] ViewNamespaces = ["DraleVel.Views", "DraleVel.Controls"];
    private static readonly Dictionary<Type, Type?> Cache = new();

    public Control? Build(object? data)
    {
        var viewType = data is null ? null : ViewTypeFor(data.GetType());
        return viewType is null ? null : (Control?)Activator.CreateInstance(viewType);
    }

    public bool Match(object? data) => data is not null && ViewTypeFor(data.GetType()) is not null;

    private static Type? ViewTypeFor(Type viewModelType)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(viewModelType, out var cached))
                return cached;

            Type? found = null;
            string name = viewModelType.Name;
            if (name.EndsWith("ViewModel", StringComparison.Ordinal))
            {
                string viewName = name[..^"Model".Length];
                var assembly = typeof(ShellViewModel).Assembly;
                found = ViewNamespaces
                    .Select(ns => assembly.GetType($"{ns}.{viewName}"))
                    .FirstOrDefault(t => t != null && typeof(Control).IsAssignableFrom(t));
            }

            Cache[viewModelType] = found;
            return found;
        }
    }
}
