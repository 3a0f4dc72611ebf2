using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Blazor.Events;

public record ContentChangedEventArgs(GitPath Path, string Content);

/// <summary>
/// Event raised when a file is saved to disk.
/// </summary>
public class FileSavedEvent
{
    public GitPath Path { get; init; }
}

/// <summary>
/// Event raised when a file is selected in the file browser.
/// </summary>
public class FileSelectedEvent
{
    public GitPath Path { get; init; }
}

/// <summary>
/// Event raised to navigate to a specific line in a file.
/// </summary>
public class GoToLine
{
    /// <summary>
    /// Unlike the saved and selected events, Path must be set here; Line may stay null.
    /// </summary>
    public required GitPath Path { get; init; }
    public int? Line { get; init; }
}
