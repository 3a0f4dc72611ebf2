/*
 * Listens for SearchCompleted events, maps each hit's source file to a repository-relative GitPath
 * and republishes it as a GoToLine event. The subscription is made in the constructor and released
 * in Dispose. Resolution goes from the symbol index database (package to repository name, then
 * repository name to disk path) to the in-memory repository read model, matched by local path. A
 * step that finds nothing logs why and drops the event, and exceptions are logged rather than
 * rethrown.
 */
using EvraNix.CSharp.Services;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Blazor.Events;
using EvraNix.Ide.Repositories;
using Microsoft.Extensions.Logging;

namespace EvraNix.Ide.Blazor.Search;

public class SearchCompletedProcessor : IDisposable
{
    private readonly SymbolIndexDb _db;
    private readonly GitRepositoryReadModel _repositoryReadModel;
    private readonly IEventAggregator _eventAggregator;
    private readonly ILogger<SearchCompletedProcessor> _logger;
    /// <summary>
    /// Kept so Dispose can unsubscribe; otherwise the handler would keep receiving events after
    /// disposal.
    /// </summary>
    private readonly SubscriptionToken _subscription;

    public SearchCompletedProcessor(
        SymbolIndexDb db,
        GitRepositoryReadModel repositoryReadModel,
        IEventAggregator eventAggregator,
        ILogger<SearchCompletedProcessor> logger)
    {
        _db = db;
        _repositoryReadModel = repositoryReadModel;
        _eventAggregator = eventAggregator;
        _logger = logger;

        _subscription = _eventAggregator.GetEvent<SearchCompleted>().Subscribe(OnSearchCompleted);
    }

    private void OnSearchCompleted(SearchCompleted e)
    {
        // Any exception is logged here, so it never reaches the code that published the event.
        try
        {
            _logger.LogInformation("Received: {FullName} | pkg={PackageName} v={PackageVersion} | src={SourceFile}:{SourceLine}",
                e.FullName, e.PackageName, e.PackageVersion, e.SourceFile, e.SourceLine);

            var path = ResolveGitPath(e.PackageName, e.PackageVersion, e.SourceFile);
            // Null means one of the resolution steps failed, and that step has already logged the
            // specific reason.
            if (path is null)
            {
                _logger.LogWarning("Failed to resolve GitPath for {FullName}", e.FullName);
                return;
            }

            _logger.LogInformation("Resolved: repo={RepositoryId} path={Path} line={Line}",
                path.Value.RepositoryId, path.Value.Path, e.SourceLine);

            // Line may be null and is passed on unchanged.
            _eventAggregator.GetEvent<GoToLine>().Publish(new GoToLine
            {
                Path = path.Value,
                Line = e.SourceLine
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing SearchCompleted for {FullName}", e.FullName);
        }
    }

    /// <summary>
    /// Resolves an absolute source file path to a GitPath using DB lookups.
    /// Chain: packageName → repoName (via DB) → GitRepositoryEntity (via disk path) → GitPath.
    /// </summary>
    private GitPath? ResolveGitPath(string packageName, string packageVersion, string? sourceFile)
    {
        // Without a source file there is nothing to navigate to; the caller logs the warning for
        // this case.
        if (string.IsNullOrEmpty(sourceFile))
            return null;

        var repoName = _db.GetPackageRepository(packageName, packageVersion);
        if (repoName is null)
        {
            _logger.LogWarning("No repository found for package {PackageName} v{PackageVersion}", packageName, packageVersion);
            return null;
        }
        _logger.LogDebug("Package {PackageName} → repo {RepoName}", packageName, repoName);

        var repoRow = _db.GetRepository(repoName);
        // Covers both a missing repository row and a row with no DiskPath.
        if (repoRow?.DiskPath is null)
        {
            _logger.LogWarning("No disk path found for repository {RepoName}", repoName);
            return null;
        }
        _logger.LogDebug("Repo {RepoName} → disk path {DiskPath}", repoName, repoRow.DiskPath);

        // Compare paths with backslash separators
        var lookupPath = repoRow.DiskPath.Replace('/', '\\');
        // Linear scan where the first entry that is not deleted and has a LocalPath equal to the
        // disk path wins.
        GitRepositoryEntity? repo = null;
        foreach (var x in _repositoryReadModel.Items)
        {
            if (x.IsDeleted || x.LocalPath is null) continue;
            var itemPath = (string)x.LocalPath.Value;
            // Compares the raw path first, then with '/' turned into '\', ignoring case, so
            // "C:/src/app" matches "c:\src\app".
            if (string.Equals(itemPath, lookupPath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(itemPath.Replace('/', '\\'), lookupPath, StringComparison.OrdinalIgnoreCase))
            {
                repo = x;
                break;
            }
        }
        if (repo is null)
        {
            // Lists every non-deleted repository with its local path to help diagnose the
            // mismatch.
            _logger.LogWarning("No GitRepositoryEntity matched disk path {DiskPath}. Known repos: {Repos}",
                lookupPath, string.Join(", ", _repositoryReadModel.Items.Where(x => !x.IsDeleted).Select(x => $"{x.Name}={x.LocalPath}")));
            return null;
        }

        // Convert absolute file path to repo-relative path
        var repoRoot = lookupPath.TrimEnd('\\', '/');
        // Example: DiskPath "C:\src\app\" and source "C:/src/app/Lib/A.cs" give root "C:\src\app",
        // remainder "\Lib\A.cs", trimmed to "Lib\A.cs", and finally "Lib/A.cs".
        var normalizedFile = sourceFile.Replace('/', '\\');
        string relativePath;
        if (normalizedFile.StartsWith(repoRoot, StringComparison.OrdinalIgnoreCase))
        {
            // Absolute path inside the repo → make relative
            relativePath = normalizedFile.Substring(repoRoot.Length).TrimStart('\\', '/');
        }
        else
        {
            // Already relative (e.g. SolutionBrowser/Program.cs)
            relativePath = sourceFile;
        }
        // RelativePath uses / separators
        relativePath = relativePath.Replace('\\', '/');

        // Uses the Id of the matched read-model entity, not the database row.
        return new GitPath(repo.Id, (RelativePath)relativePath);
    }

    public void Dispose() => _subscription.Dispose();
}
