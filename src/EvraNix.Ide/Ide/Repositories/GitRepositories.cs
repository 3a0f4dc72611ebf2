/*
 * Tracks the git repositories inside a workspace folder as observable entities and serves file
 * access by repository and relative path. LoadWorkspaceAsync adds each subfolder that holds a .git
 * folder or file. AddAsync fills the entity from git through RefreshAsync, adds it to Items and
 * starts a watcher on its folder. WriteAllTextAsync stamps each path it writes, so for two seconds
 * the watcher ignores that file. Other changes outside .git are published as
 * GitFileContentChanged. Dispose stops the watchers.
 */
using System.Collections.Concurrent;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;
using EvraNix.Observable;

namespace EvraNix.Ide.Repositories;

/// <summary>A file of a repository: the repository and the path below its folder.</summary>
public readonly record struct GitPath(GitRepositoryId RepositoryId, RelativePath Path);

public interface IGitPath
{
    AbsolutePath Resolve(GitPath path);
}

public interface IGitFileSystem
{
    string GetExtension(GitPath path);
    Stream OpenRead(GitPath path);
    Task<byte[]> ReadAllBytesAsync(GitPath path);
    Task<string> ReadAllTextAsync(GitPath path);
    Task WriteAllTextAsync(GitPath path, string content);
}

/// <summary>
/// Each setter raises PropertyChanged only when the value differs (see ObservableObject.Set). Id
/// and LocalPath are fixed at creation.
/// </summary>
public sealed class GitRepositoryEntity : ObservableObject
{
    private string _name = string.Empty;
    private string _repositoryUrl = string.Empty;
    private GitRepoStatus _status;
    private string? _errorMessage;
    private string? _currentBranch;
    private string? _currentCommit;
    private DateTimeOffset? _lastPulledAt;
    private bool _isDeleted;

    public required GitRepositoryId Id { get; init; }
    public AbsolutePath? LocalPath { get; init; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string RepositoryUrl { get => _repositoryUrl; set => Set(ref _repositoryUrl, value); }
    public GitRepoStatus Status { get => _status; set => Set(ref _status, value); }
    public string? ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }
    public string? CurrentBranch { get => _currentBranch; set => Set(ref _currentBranch, value); }
    public string? CurrentCommit { get => _currentCommit; set => Set(ref _currentCommit, value); }
    public DateTimeOffset? LastPulledAt { get => _lastPulledAt; set => Set(ref _lastPulledAt, value); }
    public bool IsDeleted { get => _isDeleted; set => Set(ref _isDeleted, value); }
}

/// <summary>
/// The repositories of the workspace folder: each subfolder that is a git repository, with its
/// branch, commit, origin and status read from git. A watcher per repository publishes
/// <see cref="GitFileContentChanged"/> when a file changes on disk outside the editor.
/// </summary>
public sealed class GitRepositoryReadModel(IGitOperations git, IEventAggregator events) : IGitPath, IGitFileSystem, IDisposable
{
    /// <summary>
    /// Used only under a lock on itself, in Watch and Dispose.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Maps the full path of each file the editor wrote to the UTC time of the write. It is read
    /// from watcher event threads, and entries are overwritten but never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _writtenByEditor = new();

    public ObservableCollection<GitRepositoryEntity> Items { get; } = new();

    /// <summary>
    /// Returns null for an id not in Items.
    /// </summary>
    public GitRepositoryEntity? GetById(GitRepositoryId id) => Items.FirstOrDefault(x => x.Id == id);

    public async Task LoadWorkspaceAsync(string workspace)
    {
        // Creates the folder when it is missing, so a first run finds an empty workspace.
        Directory.CreateDirectory(workspace);
        // Subfolders are sorted, so Items keeps a stable order. A .git file, as git uses for
        // worktrees and submodules, counts as well as a .git folder.
        foreach (var folder in Directory.GetDirectories(workspace).Order())
        {
            if (Directory.Exists(Path.Combine(folder, ".git")) || File.Exists(Path.Combine(folder, ".git")))
                await AddAsync(folder);
        }
    }

    public async Task<GitRepositoryEntity> AddAsync(string localPath)
    {
        var entity = new GitRepositoryEntity
        {
            Id = GitRepositoryId.FromPath(localPath),
            LocalPath = (AbsolutePath)localPath,
            Name = Path.GetFileName(Path.GetFullPath(localPath).TrimEnd('/', '\\'))
        };
        await RefreshAsync(entity);
        Items.Add(entity);
        Watch(entity);
        return entity;
    }

    /// <summary>Reads the entity's branch, commit, origin url and status from git.</summary>
    public async Task RefreshAsync(GitRepositoryEntity entity)
    {
        string path = entity.LocalPath!;
        // Branch is null on a detached HEAD, where symbolic-ref -q fails. Commit is null in a
        // repository with no commits, where rev-parse --verify fails.
        var branch = await git.RunAsync(path, "symbolic-ref", "--short", "-q", "HEAD");
        var commit = await git.RunAsync(path, "rev-parse", "-q", "--verify", "HEAD");
        var origin = await git.RunAsync(path, "config", "--get", "remote.origin.url");
        var changes = await git.GetChangesAsync(path);
        entity.CurrentBranch = branch.Success ? branch.Output.Trim() : null;
        entity.CurrentCommit = commit.Success ? commit.Output.Trim() : null;
        // Taken without checking Success.
        entity.RepositoryUrl = origin.Output.Trim();
        entity.ErrorMessage = changes.ErrorMessage;
        // Error when listing changes failed, Dirty when any change is staged or unstaged (e.g. 0
        // staged and 2 unstaged), otherwise Cloned.
        entity.Status = !changes.Success ? GitRepoStatus.Error
            : changes.StagedChanges.Count + changes.UnstagedChanges.Count > 0 ? GitRepoStatus.Dirty
            : GitRepoStatus.Cloned;
    }

    public AbsolutePath Resolve(GitPath path)
    {
        // Throws for a repository id not in Items.
        var entity = GetById(path.RepositoryId) ?? throw new InvalidOperationException($"Unknown repository {path.RepositoryId}");
        return (AbsolutePath)Path.Combine(entity.LocalPath!, path.Path);
    }

    /// <summary>
    /// Lowercased extension taken from the relative path alone, without touching disk; empty when
    /// there is none.
    /// </summary>
    public string GetExtension(GitPath path) => Path.GetExtension(path.Path.Value).ToLowerInvariant();

    public Stream OpenRead(GitPath path) => File.OpenRead(Resolve(path));

    public Task<byte[]> ReadAllBytesAsync(GitPath path) => File.ReadAllBytesAsync(Resolve(path));

    public Task<string> ReadAllTextAsync(GitPath path) => File.ReadAllTextAsync(Resolve(path));

    public Task WriteAllTextAsync(GitPath path, string content)
    {
        var file = Resolve(path);
        // The stamp is set before the write starts, so change events raised during the write
        // already find it.
        _writtenByEditor[file] = DateTime.UtcNow;
        return File.WriteAllTextAsync(file, content);
    }

    private void Watch(GitRepositoryEntity entity)
    {
        string root = entity.LocalPath!;
        var watcher = new FileSystemWatcher(root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
        };
        FileSystemEventHandler changed = (_, e) =>
        {
            // Forward slashes make the .git check below work with Windows separators too.
            var relative = Path.GetRelativePath(root, e.FullPath).Replace('\\', '/');
            // Skips events inside .git and events on folders.
            if (relative == ".git" || relative.StartsWith(".git/") || Directory.Exists(e.FullPath))
                return;
            // The key must match the path string Resolve produced for the write, or the editor's
            // own save is published.
            if (_writtenByEditor.TryGetValue(e.FullPath, out var written) && DateTime.UtcNow - written < TimeSpan.FromSeconds(2))
                return;
            events.GetEvent<GitFileContentChanged>().Publish(new GitFileContentChanged { Path = entity.Id + (RelativePath)relative });
        };
        watcher.Changed += changed;
        watcher.Created += changed;
        // RenamedEventArgs derives from FileSystemEventArgs, so renames reuse the handler, and
        // FullPath is the new name.
        watcher.Renamed += (s, e) => changed(s, e);
        watcher.EnableRaisingEvents = true;
        lock (_watchers)
            _watchers.Add(watcher);
    }

    /// <summary>
    /// Stops every watcher but leaves Items and the list as they are.
    /// </summary>
    public void Dispose()
    {
        lock (_watchers)
            _watchers.ForEach(w => w.Dispose());
    }
}
