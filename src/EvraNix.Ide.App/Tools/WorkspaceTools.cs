/*
 * Exposes two read-only views of the workspace's repositories as described tools: one lists
 * repositories that are not deleted, with branch and status, and the other lists the entries of
 * one folder. Both go through the shared read model, and the folder listing resolves the
 * repository by name and keeps the requested folder inside its root.
 */
using System.ComponentModel;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.App.Tools;

/// <summary>The app's own AI tools: they look into the repositories of the workspace.</summary>
public sealed class WorkspaceTools(GitRepositoryReadModel repositories)
{
    [Description("Lists the repositories of the workspace with their current branch and status.")]
    public IEnumerable<string> ListRepositories() =>
        repositories.Items.Where(r => !r.IsDeleted).Select(r => $"{r.Name} ({r.CurrentBranch ?? "no branch"}, {r.Status})");

    [Description("Lists the files and folders of a folder in a repository.")]
    public IEnumerable<string> ListFiles(
        [Description("The repository's name")] string repository,
        [Description("A folder relative to the repository root; empty for the root")] string folder = "")
    {
        var root = Path.GetFullPath(Root(repository));
        var path = Path.GetFullPath(Path.Combine(root, folder));
        // Accepts only the root itself or a path under the root followed by a separator, so
        // "../x", or a sibling "repo2" beside "repo", is rejected.
        if (path != root && !path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar))
            throw new ArgumentException($"'{folder}' is not a folder of {repository}");
        return Directory.EnumerateFileSystemEntries(path)
            .Where(p => Path.GetFileName(p) != ".git")
            .Select(p => Path.GetRelativePath(root, p).Replace('\\', '/') + (Directory.Exists(p) ? "/" : ""))
            .Order();
    }

    /// <summary>
    /// The name match ignores case and skips deleted entries; no match throws.
    /// </summary>
    private string Root(string repository) =>
        repositories.Items.FirstOrDefault(r => !r.IsDeleted && r.Name.Equals(repository, StringComparison.OrdinalIgnoreCase))?.LocalPath
        ?? throw new ArgumentException($"No repository named '{repository}'");
}
