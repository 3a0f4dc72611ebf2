/*
 * Indexes .csproj projects into SymbolIndexDb. For each project it reads the project's own types
 * from its .cs files, its package references and the public types of referenced packages not
 * stored yet. A fingerprint of file paths, write times and lengths lets it skip projects that have
 * not changed. Indexing a whole folder and re-indexing watched changes both hold the same
 * one-permit gate, so they never run at the same time. IndexProject itself takes no lock. File
 * events collect project paths in a pending set, and a timer re-armed by every event indexes them
 * as one batch after a quiet period.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using EvraNix.Ide.Indexing;
using EvraNix.Observable;
using Microsoft.Extensions.Logging;
using static EvraNix.CSharp.Services.SymbolIndexDb;

namespace EvraNix.CSharp.Services;

/// <summary>
/// NewlyIndexed counts only projects that were actually re-indexed. Skipped unchanged projects
/// count in TotalProjects only.
/// </summary>
public sealed record IndexFolderResult(int TotalProjects, int NewlyIndexed, int Errors);

/// <summary>
/// Both counts are 0 for a skipped project. PackageTypes covers only packages stored during this
/// call.
/// </summary>
public sealed record ProjectIndexResult(IndexingOutcome Outcome, int SourceTypes, int PackageTypes);

/// <summary>
/// OldFullPath is set only for renames.
/// </summary>
public sealed class FileChangedEventArgs(DateTime timestamp, WatcherChangeTypes changeType, string fullPath, string? oldFullPath) : EventArgs
{
    public DateTime Timestamp { get; } = timestamp;
    public WatcherChangeTypes ChangeType { get; } = changeType;
    public string FullPath { get; } = fullPath;
    public string? OldFullPath { get; } = oldFullPath;
}

public sealed class IndexingBatchEventArgs(IReadOnlyList<string> projects) : EventArgs
{
    public IReadOnlyList<string> Projects { get; } = projects;
}

public sealed class IndexingBatchCompletedEventArgs(int indexed, int total, int errors) : EventArgs
{
    public int Indexed { get; } = indexed;
    public int Total { get; } = total;
    public int Errors { get; } = errors;
}

/// <summary>
/// Indexes C# projects into the <see cref="SymbolIndexDb"/>: their own types and members from source,
/// their package references, and the public types of referenced packages. A project is indexed again
/// only when it or one of its .cs files changed. Can watch a folder and re-index what changes.
/// </summary>
public sealed class CSharpIndexingService(SymbolIndexDb db, ILogger<CSharpIndexingService> logger) : ObservableObject, IDisposable
{
    /// <summary>
    /// Quiet period after the last file event before the pending projects are re-indexed.
    /// </summary>
    private static readonly TimeSpan ReindexDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// One permit, shared by IndexFolderAsync and ReindexPending, so a folder run and a watch batch
    /// never interleave their writes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A set, so many edits in one project queue it once. It is locked because watcher events and
    /// the timer callback run on different threads.
    /// </summary>
    private readonly HashSet<string> _pending = new();
    /// <summary>
    /// Replaced by each folder run; CancelIndexing cancels only the latest one.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;
    private bool _isIndexing;
    private string? _progressStatus;
    private bool _isWatching;
    private string? _watchPath;

    public bool IsIndexing { get => _isIndexing; private set => Set(ref _isIndexing, value); }
    /// <summary>
    /// Example while running: "Indexing 3/12: MyProject". Null when idle.
    /// </summary>
    public string? ProgressStatus { get => _progressStatus; private set => Set(ref _progressStatus, value); }
    public bool IsWatching { get => _isWatching; private set => Set(ref _isWatching, value); }
    public string? WatchPath { get => _watchPath; private set => Set(ref _watchPath, value); }

    public event EventHandler<FileChangedEventArgs>? FileChanged;
    public event EventHandler<IndexingBatchEventArgs>? IndexingBatchStarted;
    public event EventHandler<IndexingBatchCompletedEventArgs>? IndexingBatchCompleted;

    /// <summary>Indexes every .csproj below the folder (bin and obj skipped); cancelled by <see cref="CancelIndexing"/>.</summary>
    public async Task<IndexFolderResult> IndexFolderAsync(string folder)
    {
        // Checked before taking the gate, so a bad folder never blocks other indexing.
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"Folder not found: {folder}");
        // Waits for any running folder run or watch batch to finish.
        await _gate.WaitAsync();
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        IsIndexing = true;
        try
        {
            // The directory walk runs on the thread pool so a large tree does not hold the
            // caller's thread.
            var projects = await Task.Run(() => FindFiles(folder, "*.csproj").ToList(), token);
            int newlyIndexed = 0, errors = 0;
            for (var i = 0; i < projects.Count; i++)
            {
                // Cancellation is checked once per project here and per file inside IndexProject.
                // The resulting OperationCanceledException passes the catch filter and leaves the
                // method through the finally block.
                token.ThrowIfCancellationRequested();
                ProgressStatus = $"Indexing {i + 1}/{projects.Count}: {Path.GetFileNameWithoutExtension(projects[i])}";
                try
                {
                    // The same token reaches IndexProject, so a cancel can also stop a project
                    // halfway through its files or packages.
                    var result = await Task.Run(() => IndexProject(projects[i], token), token);
                    if (result.Outcome == IndexingOutcome.Indexed)
                        newlyIndexed++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failing project is counted and logged, and the loop moves on to the next
                    // one.
                    errors++;
                    logger.LogWarning(ex, "Failed to index {Project}", projects[i]);
                }
            }
            return new IndexFolderResult(projects.Count, newlyIndexed, errors);
        }
        finally
        {
            // Runs on success, error and cancellation alike, so the busy state and the gate are
            // always released.
            IsIndexing = false;
            ProgressStatus = null;
            _gate.Release();
        }
    }

    /// <summary>
    /// Does nothing when no folder run has ever started.
    /// </summary>
    public void CancelIndexing() => _cancellation?.Cancel();

    /// <summary>Indexes one project unless neither it nor its sources changed since it was last indexed.</summary>
    public ProjectIndexResult IndexProject(string csprojPath, CancellationToken cancellationToken = default)
    {
        // Made absolute because the path is the project's key in the database; a relative path
        // would be stored as a different project.
        csprojPath = Path.GetFullPath(csprojPath);
        var projectDir = Path.GetDirectoryName(csprojPath)!;
        // Sources of nested projects are left out. The ordinal sort keeps the fingerprint stable
        // however the file system orders its entries.
        var sources = FindFiles(projectDir, "*.cs", skipOtherProjects: true).Order(StringComparer.Ordinal).ToList();
        // The project file goes first, so editing the .csproj alone also changes the fingerprint.
        var fingerprint = Fingerprint([csprojPath, .. sources]);
        // A project never indexed has no row, the comparison fails, and it is indexed.
        if (db.GetProject(csprojPath)?.Fingerprint == fingerprint)
            return new ProjectIndexResult(IndexingOutcome.Skipped, 0, 0);

        var project = XDocument.Load(csprojPath);
        // Takes the first element with that local name anywhere in the file, ignoring namespaces
        // and conditions, and treats an empty or blank value as absent.
        string? Property(string name) => project.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } v ? v : null;
        var projectName = Path.GetFileNameWithoutExtension(csprojPath);
        // Example: no PackageId and AssemblyName "Foo.Core" gives package "Foo.Core". Neither
        // present gives the project file name. The version falls back to "1.0.0".
        var packageName = Property("PackageId") ?? Property("AssemblyName") ?? projectName;
        var packageVersion = Property("Version") ?? "1.0.0";

        var types = new List<IndexedType>();
        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            types.AddRange(SourceTypeReader.Read(source, File.ReadAllText(source)));
        }
        var references = PackageReferences(project, projectDir);
        // The project, its own types and its references are saved in one transaction before any
        // external package is read.
        db.SaveProject(csprojPath, projectName, FindRepository(projectDir), packageName, packageVersion, fingerprint, types, references);

        var packageTypes = 0;
        // References with no version are skipped, and so are packages already stored by any
        // project, so each name and version pair is read at most once.
        foreach (var reference in references.Where(r => r.Version != null && !db.HasPackage(r.PackageName, r.Version)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null result means the package's types could not be read. Nothing is stored, so a
            // later run tries that package again.
            if (PackageTypeReader.Read(reference.PackageName, reference.Version!) is { } packageTypeList)
            {
                db.SaveExternalPackage(reference.PackageName, reference.Version!, packageTypeList);
                packageTypes += packageTypeList.Count;
            }
        }
        return new ProjectIndexResult(IndexingOutcome.Indexed, types.Count, packageTypes);
    }

    public void StartWatching(string path)
    {
        // Only one watcher runs at a time; starting again on another path replaces it.
        StopWatching();
        path = Path.GetFullPath(path);
        var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true };
        watcher.Filters.Add("*.cs");
        watcher.Filters.Add("*.csproj");
        watcher.Changed += OnWatcherEvent;
        watcher.Created += OnWatcherEvent;
        watcher.Deleted += OnWatcherEvent;
        watcher.Renamed += OnWatcherEvent;
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
        // Created without a due time, so it first fires when a file event arms it.
        _debounce = new Timer(_ => ReindexPending());
        WatchPath = path;
        IsWatching = true;
    }

    public void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
        _debounce?.Dispose();
        _debounce = null;
        IsWatching = false;
    }

    private void OnWatcherEvent(object sender, FileSystemEventArgs e)
    {
        // Build output and git folders are ignored so builds do not trigger re-indexing.
        if (IsBuildOutput(e.FullPath))
            return;
        // Raised on the watcher's thread for every relevant event, even when no project is found
        // for the file.
        FileChanged?.Invoke(this, new FileChangedEventArgs(DateTime.Now, e.ChangeType, e.FullPath, (e as RenamedEventArgs)?.OldFullPath));
        // The search stops at the watched folder, so files outside any project below it are
        // ignored.
        if (NearestProject(e.FullPath, WatchPath) is { } project)
        {
            lock (_pending)
                _pending.Add(project);
            // Each event pushes the one-shot timer back. Example: edits at 0 s, 2 s and 4 s give
            // one batch at 9 s.
            _debounce?.Change(ReindexDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void ReindexPending()
    {
        List<string> projects;
        lock (_pending)
        {
            // The set is copied and cleared under the lock, so events during the batch land in the
            // next batch.
            projects = _pending.ToList();
            _pending.Clear();
        }
        if (projects.Count == 0)
            return;
        IndexingBatchStarted?.Invoke(this, new IndexingBatchEventArgs(projects));
        int indexed = 0, errors = 0;
        // A blocking wait on the timer thread. The batch waits for a running folder run to finish.
        _gate.Wait();
        try
        {
            foreach (var project in projects)
            {
                try
                {
                    // Deleted project files are skipped without counting as errors.
                    if (File.Exists(project) && IndexProject(project).Outcome == IndexingOutcome.Indexed)
                        indexed++;
                }
                catch (Exception ex)
                {
                    errors++;
                    logger.LogWarning(ex, "Failed to re-index {Project}", project);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
        // Total counts every queued project, including skipped and deleted ones.
        IndexingBatchCompleted?.Invoke(this, new IndexingBatchCompletedEventArgs(indexed, projects.Count, errors));
    }

    /// <summary>The .csproj itself, or the first one in the nearest folder above the file (not above root) that holds one.</summary>
    public static string? NearestProject(string file, string? root = null)
    {
        if (file.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            return file;
        // Walks up one folder at a time and stops at the file system root or once the folder no
        // longer starts with root. This is a plain string prefix check, and with no root only the
        // file system root stops it. Example: file /w/a/b/X.cs with root /w checks /w/a/b, /w/a
        // and /w, then stops.
        for (var dir = Path.GetDirectoryName(file); dir != null && dir.StartsWith(root ?? dir); dir = Path.GetDirectoryName(dir))
        {
            // When a folder holds several project files, the alphabetically first one wins.
            if (Directory.Exists(dir) && Directory.GetFiles(dir, "*.csproj").Order().FirstOrDefault() is { } project)
                return project;
        }
        return null;
    }

    /// <summary>
    /// True when any path segment is exactly bin, obj or .git. Folder names that only contain those
    /// words do not count.
    /// </summary>
    private static bool IsBuildOutput(string path) =>
        path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(p => p is "bin" or "obj" or ".git");

    /// <summary>Files below the folder, bin/obj/.git skipped; with skipOtherProjects, folders of other projects too.</summary>
    private static IEnumerable<string> FindFiles(string folder, string pattern, bool skipOtherProjects = false)
    {
        // Lazy and depth-first: this folder's files come first, then each subfolder's.
        foreach (var file in Directory.EnumerateFiles(folder, pattern))
            yield return Path.GetFullPath(file);
        foreach (var sub in Directory.EnumerateDirectories(folder))
        {
            // With skipOtherProjects, a subfolder holding a .csproj is skipped with everything
            // below it, so nested projects' sources are not counted twice.
            if (Path.GetFileName(sub) is "bin" or "obj" or ".git" or "node_modules"
                || skipOtherProjects && Directory.EnumerateFiles(sub, "*.csproj").Any())
                continue;
            foreach (var file in FindFiles(sub, pattern, skipOtherProjects))
                yield return file;
        }
    }

    /// <summary>
    /// Hashes one line per file in the form "path|write ticks|length", joined by newlines.
    /// Touching, resizing, adding or removing any file changes the hash; file contents are not
    /// read.
    /// </summary>
    private static string Fingerprint(IEnumerable<string> files) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
            files.Select(f => $"{f}|{File.GetLastWriteTimeUtc(f).Ticks}|{new FileInfo(f).Length}")))));

    /// <summary>The direct PackageReferences, and the transitive ones from obj/project.assets.json when present.</summary>
    private static List<PackageReferenceInfo> PackageReferences(XDocument project, string projectDir)
    {
        // Version comes from the Include element's Version attribute, else from its Version child
        // element, else it is null.
        var direct = project.Descendants().Where(e => e.Name.LocalName == "PackageReference" && e.Attribute("Include") != null)
            .Select(e => new PackageReferenceInfo(e.Attribute("Include")!.Value,
                e.Attribute("Version")?.Value ?? e.Elements().FirstOrDefault(v => v.Name.LocalName == "Version")?.Value, true))
            .ToList();
        var assets = Path.Combine(projectDir, "obj", "project.assets.json");
        // Without an assets file only the direct references are returned.
        if (!File.Exists(assets))
            return direct;
        using var json = JsonDocument.Parse(File.ReadAllText(assets));
        if (!json.RootElement.TryGetProperty("libraries", out var libraries))
            return direct;
        var all = direct.ToList();
        foreach (var library in libraries.EnumerateObject())
        {
            // Library keys look like "Newtonsoft.Json/13.0.3". Entries whose type is not
            // "package", such as project references, are skipped.
            var parts = library.Name.Split('/');
            if (parts.Length != 2 || library.Value.GetProperty("type").GetString() != "package")
                continue;
            // Matched case-insensitively. A direct entry with a concrete version keeps it. One
            // with no version, or with a range or floating version such as "[1.0,2.0)" or "13.*",
            // takes the resolved version. Unmatched libraries are added as transitive references.
            var index = all.FindIndex(r => string.Equals(r.PackageName, parts[0], StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                all.Add(new PackageReferenceInfo(parts[0], parts[1], false));
            else if (all[index].Version == null || all[index].Version!.IndexOfAny(['[', '(', '*']) >= 0)
                all[index] = all[index] with { Version = parts[1] };
        }
        return all;
    }

    /// <summary>The nearest folder holding .git: its name, disk path, origin url and README.</summary>
    private static RepositoryRow? FindRepository(string projectDir)
    {
        // Walks up from the project folder to the file system root, and the first folder with a
        // .git entry wins.
        for (var dir = projectDir; dir != null; dir = Path.GetDirectoryName(dir))
        {
            var git = Path.Combine(dir, ".git");
            // A .git file is accepted too. Its config path then does not exist, so the url stays
            // null.
            if (!Directory.Exists(git) && !File.Exists(git))
                continue;
            var config = Path.Combine(git, "config");
            string? url = null;
            if (File.Exists(config))
            {
                var inOrigin = false;
                foreach (var line in File.ReadLines(config).Select(l => l.Trim()))
                {
                    // Every section header resets the flag, so only url lines inside the origin
                    // section count; if several appear, the last one wins.
                    if (line.StartsWith('['))
                        inOrigin = line == "[remote \"origin\"]";
                    else if (inOrigin && line.StartsWith("url"))
                        url = line.Split('=', 2)[1].Trim();
                }
            }
            // Looked for case-insensitively, and only in the repository's top folder.
            var readme = Directory.EnumerateFiles(dir).FirstOrDefault(f => Path.GetFileName(f).Equals("README.md", StringComparison.OrdinalIgnoreCase));
            return new RepositoryRow(Path.GetFileName(dir), dir, url, readme);
        }
        return null;
    }

    /// <summary>
    /// Stops watching only; a folder run in progress is not cancelled.
    /// </summary>
    public void Dispose() => StopWatching();
}
