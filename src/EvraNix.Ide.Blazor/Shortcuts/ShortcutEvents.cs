namespace EvraNix.Ide.Blazor.Shortcuts;

/// <summary>
/// Published when a registered shortcut fires. The consumer uses <see cref="Shortcut.Name"/>
/// to identify which shortcut was triggered.
/// </summary>
public class ShortcutFired
{
    /// <summary>
    /// It is required, so every published event carries the fired definition.
    /// </summary>
    public required ShortcutDefinition Shortcut { get; init; }
}
