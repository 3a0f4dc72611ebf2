/*
 * Shows the most recent commits of a local Git repository and lets the user revert one commit or
 * discard all changes. The list is loaded through GitOperations whenever LocalPath or RepositoryId
 * changes. Revert and discard send commands on the command bus, addressed by RepositoryId, then
 * reload the list. Each operation sets the loading flag, clears the error and re-renders before
 * awaiting. Exceptions become an error message rather than propagating.
 */
using Microsoft.AspNetCore.Components;
using MicroPlumberd;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Git;

public partial class CommitHistory : ComponentBase
{
    [Inject] private ICommandBus CommandBus { get; set; } = default!;
    [Inject] private IGitOperations GitOperations { get; set; } = default!;

    [Parameter, EditorRequired]
    public GitRepositoryId RepositoryId { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? LocalPath { get; set; }

    [Parameter]
    public int MaxCommits { get; set; } = 20;

    [Parameter]
    public bool ShowDiscardButton { get; set; } = true;

    private IReadOnlyList<GitCommitEntry> _commits = Array.Empty<GitCommitEntry>();
    private bool _isLoading;
    private string? _errorMessage;

    // Track previous values to detect actual changes
    private string? _previousLocalPath;
    private GitRepositoryId _previousRepositoryId;

    protected override async Task OnParametersSetAsync()
    {
        // Only refresh when LocalPath or RepositoryId actually changes
        if (LocalPath != _previousLocalPath || RepositoryId != _previousRepositoryId)
        {
            // The new values are recorded before awaiting, so a parameter set with the same values
            // that arrives during the load does not start another refresh.
            _previousLocalPath = LocalPath;
            _previousRepositoryId = RepositoryId;
            await RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // A null or empty path clears the list and stops loading without calling the Git
        // operations.
        if (string.IsNullOrEmpty(LocalPath))
        {
            _commits = Array.Empty<GitCommitEntry>();
            _isLoading = false;
            return;
        }

        _isLoading = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            var result = await GitOperations.ListCommitsAsync(LocalPath, MaxCommits);
            if (result.Success)
            {
                _commits = result.Commits;
            }
            else
            {
                // On failure the previously loaded commits remain in _commits alongside the error.
                _errorMessage = result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    private async Task RevertCommitAsync(GitCommitEntry commit)
    {
        _isLoading = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            await CommandBus.SendAsync(RepositoryId, new RevertCommit
            {
                CommitHash = commit.Hash
            });

            // RefreshAsync resets _isLoading in every path, so only the catch below has to clear
            // it itself.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = $"Revert failed: {ex.Message}";
            _isLoading = false;
            StateHasChanged();
        }
    }

    private async Task DiscardAllAsync()
    {
        _isLoading = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            // A command failure skips the refresh, so the old list stays visible with the error.
            await CommandBus.SendAsync(RepositoryId, new DiscardChanges());
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = $"Discard failed: {ex.Message}";
            _isLoading = false;
            StateHasChanged();
        }
    }
}
