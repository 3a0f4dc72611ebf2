/*
 * Shows one repository's working folder as a lazily loaded tree with git status on each entry, and
 * reports the file the user picks. When RepositoryId changes, the component finds the repository's
 * local path, loads the status map, builds the top level and subscribes to file-content changes
 * for that repository. Each change event reloads the status map and writes it into every node
 * already read. Folder contents come from disk only on first expansion.
 */
using Microsoft.AspNetCore.Components;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Blazor.Events;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Blazor.FileExplorer;

/// <summary>
/// The repository's file tree (.git hidden) with each file's git status. Folders load their children
/// when first expanded; choosing a file sets SelectedFilePath and publishes <see cref="FileSelectedEvent"/>.
/// </summary>
public partial class FileExplorer : IDisposable
{
    [Inject] private GitRepositoryReadModel Repositories { get; set; } = null!;
    [Inject] private IGitOperations GitOperations { get; set; } = null!;
    [Inject] private IEventAggregator EventAggregator { get; set; } = null!;

    [Parameter, EditorRequired] public GitRepositoryId RepositoryId { get; set; } = null!;
    [Parameter] public GitPath? SelectedFilePath { get; set; }
    [Parameter] public EventCallback<GitPath?> SelectedFilePathChanged { get; set; }

    private ObservableCollection<FileNode> _roots = new();
    /// <summary>
    /// Keyed by relative path string; files that are not in the map get the default status.
    /// </summary>
    private Dictionary<string, GitFileStatus> _statuses = new();
    private FileNode? _selected;
    /// <summary>
    /// Set before the local-path lookup, so a repository with no local path is not looked up again
    /// on each parameter update.
    /// </summary>
    private GitRepositoryId? _loaded;
    private string? _root;
    private SubscriptionToken? _changes;

    protected override async Task OnParametersSetAsync()
    {
        // Parameters can arrive many times for the same repository; only a new id rebuilds the
        // tree.
        if (RepositoryId == _loaded)
            return;
        _loaded = RepositoryId;
        // The old subscription is dropped first so events from the previous repository stop
        // refreshing this tree.
        _changes?.Dispose();
        _roots = new();
        _root = Repositories.GetById(RepositoryId)?.LocalPath?.Value;
        if (_root == null)
            return;
        // Statuses load before any node is built, so each new node gets its status when it is
        // created.
        await RefreshStatusesAsync();
        _roots = new ObservableCollection<FileNode>(ReadChildren(""));
        _changes = EventAggregator.GetEvent<GitFileContentChanged>().Subscribe(
            async _ => await RefreshStatusesAsync(), ThreadOption.UIThread, true, e => e.Path.RepositoryId == RepositoryId);
    }

    private IEnumerable<FileNode> ReadChildren(string folder)
    {
        var path = Path.Combine(_root!, folder);
        // Only folders named exactly ".git" are skipped, at every level. Folders come before files
        // and each group is sorted ignoring case, so "src", "Docs" and "a.txt" list as Docs, src,
        // a.txt.
        var directories = Directory.GetDirectories(path).Where(d => Path.GetFileName(d) != ".git").Order(StringComparer.OrdinalIgnoreCase);
        var files = Directory.GetFiles(path).Order(StringComparer.OrdinalIgnoreCase);
        return directories.Select(d => Node(d, true)).Concat(files.Select(f => Node(f, false)));

        FileNode Node(string fullPath, bool isDirectory)
        {
            var relative = (RelativePath)Path.GetRelativePath(_root!, fullPath);
            return new FileNode
            {
                Name = Path.GetFileName(fullPath),
                RelativePath = relative,
                IsDirectory = isDirectory,
                Status = _statuses.GetValueOrDefault(relative.Value)
            };
        }
    }

    private async Task RefreshStatusesAsync()
    {
        var changes = await GitOperations.GetChangesAsync(_root!);
        _statuses = changes.UnstagedChanges.Concat(changes.StagedChanges)
            .GroupBy(c => c.FilePath).ToDictionary(g => g.Key, g => g.First().Status);
        // Covers every node already read, including those under collapsed folders, so they show
        // current status when reopened.
        foreach (var node in Flatten(_roots))
            node.Status = _statuses.GetValueOrDefault(node.RelativePath.Value);
    }

    private static IEnumerable<FileNode> Flatten(IEnumerable<FileNode> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    private async Task SelectAsync(FileNode node)
    {
        if (node.IsDirectory)
            return;
        _selected = node;
        var path = RepositoryId + node.RelativePath;
        // The binding callback runs before the event is published, so the parent's
        // SelectedFilePath is already updated when subscribers react.
        await SelectedFilePathChanged.InvokeAsync(path);
        EventAggregator.GetEvent<FileSelectedEvent>().Publish(new FileSelectedEvent { Path = path });
    }

    private void Toggle(FileNode node)
    {
        // Children load only on first expansion. A folder with no entries keeps zero children and
        // is read from disk again each time it is expanded.
        if (!node.IsExpanded && node.Children.Count == 0)
            foreach (var child in ReadChildren(node.RelativePath))
                node.Children.Add(child);
        node.IsExpanded = !node.IsExpanded;
    }

    public void Dispose() => _changes?.Dispose();
}
