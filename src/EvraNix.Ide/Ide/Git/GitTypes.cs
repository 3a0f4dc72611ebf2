/*
 * Holds the git side's shared types: the repository id derived from a folder path, the status
 * enums, the result records that GitOperations returns, the tree node the file explorer binds to,
 * and the commands that GitCommandHandler runs. Each result pairs Success with ErrorMessage, so
 * callers check the flag rather than catch.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using EvraNix.FileSystem;
using EvraNix.Ide.Repositories;
using EvraNix.Observable;

namespace EvraNix.Ide.Git;

/// <summary>Identifies a repository of the workspace; derived from its folder so it is stable across restarts.</summary>
public sealed record GitRepositoryId(string Value)
{
    /// <summary>
    /// GetFullPath plus trimming trailing slashes and backslashes makes "repo" and "repo/" give the
    /// same id. The UTF-8 path is hashed with SHA-256, and the first 12 hex digits are kept in
    /// lower case. Paths that differ only in letter case still get different ids.
    /// </summary>
    public static GitRepositoryId FromPath(string localPath) =>
        new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(localPath).TrimEnd('/', '\\'))))[..12].ToLowerInvariant());

    /// <summary>
    /// Joining an id and a relative path yields a GitPath naming that file in that repository.
    /// </summary>
    public static GitPath operator +(GitRepositoryId id, RelativePath path) => new(id, path);

    public override string ToString() => Value;
}

public enum GitRepoStatus { New, Cloning, Cloned, Dirty, UpdateAvail, Error }

public enum GitFileStatus { None, Modified, Added, Deleted, Renamed, Untracked, Conflicted }

public class GitAuthCredentials;

public sealed record GitCommitEntry(string Hash, string Message, string Author, DateTimeOffset CommittedAt)
{
    /// <summary>
    /// Eight characters for display; a shorter hash is shown whole.
    /// </summary>
    public string ShortHash => Hash.Length > 8 ? Hash[..8] : Hash;
    public string DisplayText => $"{ShortHash} {Message}";
}

public sealed record GitChangeEntry(string FilePath, GitFileStatus Status);

public record GitResult(bool Success, string? ErrorMessage, string Output = "");
public sealed record GitCommitsResult(bool Success, string? ErrorMessage, IReadOnlyList<GitCommitEntry> Commits);
public sealed record GitChangesResult(bool Success, string? ErrorMessage, IReadOnlyList<GitChangeEntry> StagedChanges, IReadOnlyList<GitChangeEntry> UnstagedChanges);
public sealed record GitRefsResult(bool Success, string? ErrorMessage, IReadOnlyList<string> Branches, IReadOnlyList<string> Tags);

/// <summary>A file or folder of a repository's working tree, as the file explorer shows it.</summary>
public sealed class FileNode : ObservableObject
{
    private bool _isExpanded;
    private GitFileStatus _status;

    public required string Name { get; init; }
    public required RelativePath RelativePath { get; init; }
    public bool IsDirectory { get; init; }
    /// <summary>
    /// Both settable properties go through Set from ObservableObject, so the explorer view can
    /// follow expand state and git status as they change.
    /// </summary>
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public GitFileStatus Status { get => _status; set => Set(ref _status, value); }
    public ObservableCollection<FileNode> Children { get; } = new();
}

/// <summary>Published when a file of a repository changes on disk outside the editor.</summary>
public sealed class GitFileContentChanged
{
    public required GitPath Path { get; init; }
}

// Commands, sent on the command bus with the GitRepositoryId as recipient.
public sealed class StageFiles { public ImmutableArray<RelativePath> FilePaths { get; init; } }
public sealed class UnstageFiles { public ImmutableArray<RelativePath> FilePaths { get; init; } }
public sealed class CommitChanges
{
    public required string Message { get; init; }
    public required string AuthorName { get; init; }
    public required string AuthorEmail { get; init; }
}
public sealed class PushCommits;
public sealed class RevertCommit { public required string CommitHash { get; init; } }
public sealed class DiscardChanges;
