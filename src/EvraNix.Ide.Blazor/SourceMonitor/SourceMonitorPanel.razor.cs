/*
 * Code-behind for a Blazor panel that shows file-change events and indexing-batch status from an
 * injected indexing service. On initialization it chooses a watch path and subscribes to three
 * service events, and Dispose removes the same three handlers. Each handler marshals onto the
 * component's dispatcher with InvokeAsync before changing state and re-rendering. The event log
 * keeps the newest entry first and holds at most 500 entries.
 */
using Microsoft.AspNetCore.Components;
using EvraNix.CSharp.Services;

namespace EvraNix.Ide.Blazor.SourceMonitor;

public partial class SourceMonitorPanel : IDisposable
{
    [Parameter] public string DefaultWatchPath { get; set; } = null!;
    [Inject] private CSharpIndexingService IndexingService { get; set; } = null!;

    private string _watchPath = "";
    private readonly List<FileChangedEventArgs> _events = new();
    private string? _indexingStatus;
    private bool _indexingError;

    protected override void OnInitialized()
    {
        // This fallback only applies when no parameter is given, and it is replaced below if the
        // service is already watching.
        _watchPath = DefaultWatchPath ??
            (OperatingSystem.IsWindows() ? @"D:\source\evranix" : "/mnt/d/source/evranix");

        IndexingService.FileChanged += OnFileChanged;
        IndexingService.IndexingBatchStarted += OnIndexingStarted;
        IndexingService.IndexingBatchCompleted += OnIndexingCompleted;

        // Pre-fill path if already watching
        if (IndexingService.IsWatching && IndexingService.WatchPath != null)
            _watchPath = IndexingService.WatchPath;
    }

    private void StartWatching()
    {
        // A null or blank path is ignored without any status message.
        var path = _watchPath?.Trim();
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            IndexingService.StartWatching(path);
        }
        catch (Exception ex)
        {
            // Startup failures are shown in the status line instead of propagating out of the
            // handler.
            _indexingStatus = $"Failed to start: {ex.Message}";
            _indexingError = true;
        }
    }

    private void StopWatching()
    {
        IndexingService.StopWatching();
    }

    private void OnFileChanged(object? sender, FileChangedEventArgs change)
    {
        // Service events may arrive off the render thread, so the state change and StateHasChanged
        // run inside InvokeAsync.
        InvokeAsync(() =>
        {
            _events.Insert(0, change);
            // With 501 entries, RemoveRange(500, 1) drops the single oldest entry at the end.
            if (_events.Count > 500)
                _events.RemoveRange(500, _events.Count - 500);
            StateHasChanged();
        });
    }

    private void OnIndexingStarted(object? sender, IndexingBatchEventArgs e)
    {
        InvokeAsync(() =>
        {
            // Each entry is treated as a path, so "src/A/A.csproj" becomes "A".
            var names = string.Join(", ", e.Projects.Select(Path.GetFileNameWithoutExtension));
            _indexingStatus = $"Indexing {e.Projects.Count} project(s): {names}...";
            _indexingError = false;
            StateHasChanged();
        });
    }

    private void OnIndexingCompleted(object? sender, IndexingBatchCompletedEventArgs e)
    {
        InvokeAsync(() =>
        {
            _indexingStatus = $"Indexed {e.Indexed}/{e.Total} projects" +
                              (e.Errors > 0 ? $", {e.Errors} error(s)" : "");
            // The error flag is set only when a batch reports errors, and a newly started batch
            // clears it.
            _indexingError = e.Errors > 0;
            StateHasChanged();
        });
    }

    private string GetRelativePath(string fullPath)
    {
        // The service's active path is preferred over the text typed into the box.
        var watchPath = IndexingService.WatchPath ?? _watchPath;
        if (watchPath != null && fullPath.StartsWith(watchPath, StringComparison.OrdinalIgnoreCase))
            return fullPath[watchPath.Length..].TrimStart('\\', '/');
        return fullPath;
    }

    private void ClearLog()
    {
        _events.Clear();
        _indexingStatus = null;
    }

    private static string EventColor(WatcherChangeTypes type) => type switch
    {
        WatcherChangeTypes.Created => "#4caf50",
        WatcherChangeTypes.Deleted => "#f44336",
        WatcherChangeTypes.Changed => "#ff9800",
        WatcherChangeTypes.Renamed => "#2196f3",
        _ => "#9e9e9e"
    };

    public void Dispose()
    {
        // Detaching lets the service stop calling handlers on a disposed component.
        IndexingService.FileChanged -= OnFileChanged;
        IndexingService.IndexingBatchStarted -= OnIndexingStarted;
        IndexingService.IndexingBatchCompleted -= OnIndexingCompleted;
    }
}
