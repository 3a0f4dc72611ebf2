/*
 * Shows one git repository as a card and lets the user check out a branch, tag or commit, or
 * fetch, push, edit or delete it. Each time parameters are set, the entity is read from the
 * injected read model by id. If the entity has a local path and its status is Cloned, UpdateAvail
 * or Dirty, branches, tags and up to 50 commits are loaded through the git operations service.
 * Every selection goes through CheckoutRef, which raises OnCheckout with the ref and shows a
 * loading state while the parent handles it.
 */
using Microsoft.AspNetCore.Components;
using EvraNix.Ide.Repositories;
using EvraNix.Ide.Git;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Git;

public partial class GitRepositoryCard : ComponentBase
{
    [Inject] private GitRepositoryReadModel Model { get; set; } = null!;
    [Inject] private IGitOperations GitOperations { get; set; } = null!;

    [Parameter, EditorRequired] public GitRepositoryId RepositoryId { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public EventCallback OnFetch { get; set; }
    [Parameter] public EventCallback OnPush { get; set; }
    [Parameter] public EventCallback<string> OnCheckout { get; set; }
    [Parameter] public EventCallback OnEdit { get; set; }
    [Parameter] public EventCallback OnDelete { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private GitRepositoryEntity? _entity;
    private bool _isLoading;
    private string? _selectedBranch;
    private string? _selectedTag;
    private string? _selectedCommit;
    private IReadOnlyList<string>? _branches;
    private IReadOnlyList<string>? _tags;
    private IReadOnlyList<GitCommitEntry>? _commits;
    /// <summary>
    /// Returns the first eight characters of the current commit, the whole value if it is shorter,
    /// or an empty string when the entity or commit is null; a null length makes the comparison
    /// false, so it falls through to the ?? branch.
    /// </summary>
    private string ShortCommit => _entity?.CurrentCommit?.Length >= 8
        ? _entity.CurrentCommit[..8]
        : _entity?.CurrentCommit ?? "";

    protected override async Task OnParametersSetAsync()
    {
        // The entity is read again on every parameter set; if it is not found, the earlier
        // selections and ref lists keep their previous values.
        _entity = Model.GetById(RepositoryId);
        if (_entity == null) return;

        _selectedBranch = _entity.CurrentBranch;
        _selectedCommit = ShortCommit;

        if (!string.IsNullOrEmpty(_entity.LocalPath is { } localPath ? (string)localPath : null) &&
            (_entity.Status == GitRepoStatus.Cloned ||
             _entity.Status == GitRepoStatus.UpdateAvail ||
             _entity.Status == GitRepoStatus.Dirty))
        {
            await LoadRefs();

            // Uses the matching commit's display text so the selected value equals a string
            // SearchCommits returns; falls back to the short hash when the current commit is not
            // among the loaded ones.
            _selectedCommit = _commits?.FirstOrDefault(c => c.Hash == _entity.CurrentCommit)?.DisplayText
                              ?? ShortCommit;
        }
    }

    private async Task LoadRefs()
    {
        var localPath = _entity?.LocalPath is { } path ? (string)path : null;
        if (_entity == null || string.IsNullOrEmpty(localPath))
            return;

        // Each result is applied only on success, so a failed call leaves the earlier lists in
        // place.
        var refsResult = await GitOperations.ListRefsAsync(localPath);
        if (refsResult.Success)
        {
            _branches = refsResult.Branches;
            _tags = refsResult.Tags;
        }

        var commitsResult = await GitOperations.ListCommitsAsync(localPath, 50);
        if (commitsResult.Success)
        {
            _commits = commitsResult.Commits;
        }
    }

    private Task<IEnumerable<string>> SearchBranches(string value, CancellationToken ct)
    {
        if (_branches == null)
            return Task.FromResult(Enumerable.Empty<string>());

        if (string.IsNullOrEmpty(value))
            return Task.FromResult(_branches.AsEnumerable());

        // Case-insensitive substring match, so "FEAT" matches "feature/login".
        return Task.FromResult(_branches.Where(b =>
            b.Contains(value, StringComparison.OrdinalIgnoreCase)));
    }

    private Task<IEnumerable<string>> SearchTags(string value, CancellationToken ct)
    {
        if (_tags == null)
            return Task.FromResult(Enumerable.Empty<string>());

        if (string.IsNullOrEmpty(value))
            return Task.FromResult(_tags.AsEnumerable());

        return Task.FromResult(_tags.Where(t =>
            t.Contains(value, StringComparison.OrdinalIgnoreCase)));
    }

    private async Task OnBranchSelected(string? branch)
    {
        // Choosing the branch that is already current does nothing; tags and commits have no such
        // check.
        if (string.IsNullOrEmpty(branch) || branch == _entity?.CurrentBranch)
            return;

        _selectedBranch = branch;
        _selectedTag = null;
        await CheckoutRef(branch);
    }

    private async Task OnTagSelected(string? tag)
    {
        if (string.IsNullOrEmpty(tag))
            return;

        _selectedTag = tag;
        _selectedBranch = null;
        await CheckoutRef(tag);
    }

    private Task<IEnumerable<string>> SearchCommits(string value, CancellationToken ct)
    {
        if (_commits == null)
            return Task.FromResult(Enumerable.Empty<string>());

        var displayTexts = _commits.Select(c => c.DisplayText);

        if (string.IsNullOrEmpty(value))
            return Task.FromResult(displayTexts);

        return Task.FromResult(displayTexts.Where(t =>
            t.Contains(value, StringComparison.OrdinalIgnoreCase)));
    }

    private async Task OnCommitSelected(string? commitDisplay)
    {
        if (string.IsNullOrEmpty(commitDisplay))
            return;

        // The first space-separated token of the display text is taken as the hash and matched
        // against either the short or full hash, so "a1b2c3d Fix build" looks up "a1b2c3d".
        var hash = commitDisplay.Split(' ')[0];
        var commit = _commits?.FirstOrDefault(c => c.ShortHash == hash || c.Hash == hash);
        if (commit == null)
            return;

        _selectedCommit = commitDisplay;
        _selectedBranch = null;
        _selectedTag = null;
        // Checks out by full hash even though the picker shows the display text.
        await CheckoutRef(commit.Hash);
    }

    private async Task CheckoutRef(string refName)
    {
        // Rendering before the await makes the loading state visible while the callback runs; the
        // finally block clears it even if the callback throws.
        _isLoading = true;
        StateHasChanged();

        try
        {
            await OnCheckout.InvokeAsync(refName);
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Dirty and any other status not listed fall to the default color.
    /// </summary>
    private Color GetStatusColor() => _entity?.Status switch
    {
        GitRepoStatus.New => Color.Default,
        GitRepoStatus.Cloning => Color.Info,
        GitRepoStatus.Cloned => Color.Success,
        GitRepoStatus.Error => Color.Error,
        GitRepoStatus.UpdateAvail => Color.Warning,
        _ => Color.Default
    };

    private string MaskUrl(string url)
    {
        if (url.Contains("@") && url.Contains("://"))
        {
            var startIndex = url.IndexOf("://") + 3;
            var endIndex = url.IndexOf('@');
            return url.Substring(0, startIndex) + "***@" + url.Substring(endIndex + 1);
        }
        return url;
    }

    private async Task OnFetchClick()
    {
        _isLoading = true;
        StateHasChanged();
        try
        {
            await OnFetch.InvokeAsync();
            // Refs are reloaded after the parent's fetch so new branches, tags and commits appear;
            // push does not reload.
            await LoadRefs();
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    private async Task OnPushClick()
    {
        _isLoading = true;
        StateHasChanged();
        try
        {
            await OnPush.InvokeAsync();
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    private Task OnEditClick() => OnEdit.InvokeAsync();

    private Task OnDeleteClick() => OnDelete.InvokeAsync();
}
