namespace EvraNix.Ide.Blazor.Shortcuts;

/// <summary>
/// Marker record for DI discovery of shortcuts. Register in the module initializer,
/// inject as <c>IEnumerable&lt;ShortcutRegistration&gt;</c> in <see cref="ShortcutHost"/>.
/// </summary>
public record ShortcutRegistration(ShortcutDefinition Shortcut);
