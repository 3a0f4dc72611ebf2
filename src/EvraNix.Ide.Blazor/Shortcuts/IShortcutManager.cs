using MudBlazor;

namespace EvraNix.Ide.Blazor.Shortcuts;

/// <summary>
/// Manages keyboard shortcuts and their display in the toolbar.
/// </summary>
public interface IShortcutManager
{
    /// <summary>
    /// Registers a shortcut to be displayed in the toolbar.
    /// </summary>
    /// <param name="shortcut">The shortcut definition.</param>
    void Register(ShortcutDefinition shortcut);

    /// <summary>
    /// Gets all registered shortcuts ordered by priority.
    /// </summary>
    IReadOnlyList<ShortcutDefinition> Shortcuts { get; }
}
