namespace EvraNix.Ide.Blazor.Shortcuts;

/// <summary>
/// Service that holds all globally registered keyboard shortcuts.
/// <see cref="ShortcutHost"/> populates and reads it after first render.
/// </summary>
sealed class ShortcutManager : IShortcutManager
{
    private readonly List<ShortcutDefinition> _shortcuts = [];

    public IReadOnlyList<ShortcutDefinition> Shortcuts => _shortcuts;

    public void Register(ShortcutDefinition shortcut)
    {
        if (_shortcuts.Any(s => s.Name == shortcut.Name))
            return;
        _shortcuts.Add(shortcut);
    }
}
