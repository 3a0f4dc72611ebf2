namespace EvraNix.Ide.Blazor.RepositoryEditor;

/// <summary>
/// Interface exposed by RepositoryEditor for host actions like save.
/// </summary>
public interface IRepositoryEditorActions
{
    /// <summary>
    /// Gets the current repository name.
    /// </summary>
    string RepositoryName { get; }

    /// <summary>
    /// Gets whether there are unsaved changes.
    /// </summary>
    bool HasUnsavedChanges { get; }

    /// <summary>
    /// Gets whether the editor is in read-only mode.
    /// </summary>
    bool IsReadOnly { get; }

    /// <summary>
    /// Gets whether the chat panel is currently visible.
    /// </summary>
    bool IsChatVisible { get; }

    /// <summary>
    /// Saves the currently active file.
    /// </summary>
    Task SaveCurrentFileAsync();

    /// <summary>
    /// Saves all modified files.
    /// </summary>
    Task SaveAllFilesAsync();

    /// <summary>
    /// Toggles the chat panel visibility.
    /// </summary>
    void ToggleChat();
}
