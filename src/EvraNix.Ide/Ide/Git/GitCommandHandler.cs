/*
 * Turns each git command from the command bus into one or more git command lines run in the
 * recipient repository's folder. Afterwards it refreshes that repository in the read model,
 * whether git succeeded or not.
 */
using EvraNix.Ide.Repositories;
using MicroPlumberd;

namespace EvraNix.Ide.Git;

/// <summary>Runs the git commands of the commit dialog and commit history; a failing git command throws with git's message.</summary>
public sealed class GitCommandHandler(IGitOperations git, GitRepositoryReadModel repositories) :
    ICommandHandler<StageFiles>, ICommandHandler<UnstageFiles>, ICommandHandler<CommitChanges>,
    ICommandHandler<PushCommits>, ICommandHandler<RevertCommit>, ICommandHandler<DiscardChanges>
{
    /// <summary>
    /// "--" stops paths that begin with a dash from being read as git options.
    /// </summary>
    public Task Handle(object recipientId, StageFiles command) =>
        Run(recipientId, ["add", "--", .. command.FilePaths.Select(p => p.Value)]);

    public Task Handle(object recipientId, UnstageFiles command) =>
        Run(recipientId, ["reset", "-q", "--", .. command.FilePaths.Select(p => p.Value)]);

    public Task Handle(object recipientId, CommitChanges command) =>
        Run(recipientId, ["-c", $"user.name={command.AuthorName}", "-c", $"user.email={command.AuthorEmail}", "commit", "-m", command.Message]);

    public Task Handle(object recipientId, PushCommits command) => Run(recipientId, ["push", "-u", "origin", "HEAD"]);

    public Task Handle(object recipientId, RevertCommit command) => Run(recipientId, ["revert", "--no-edit", command.CommitHash]);

    /// <summary>
    /// A hard reset first drops tracked changes, then clean removes untracked files and folders.
    /// The clean runs only if the reset succeeded.
    /// </summary>
    public Task Handle(object recipientId, DiscardChanges command) => Run(recipientId, ["reset", "-q", "--hard"], ["clean", "-fdq"]);

    private async Task Run(object recipientId, params string[][] commands)
    {
        var entity = repositories.GetById((GitRepositoryId)recipientId)
            ?? throw new InvalidOperationException($"Unknown repository {recipientId}");
        try
        {
            // Lines run in order. The first failure throws git's message and skips the rest.
            foreach (var args in commands)
            {
                var result = await git.RunAsync(entity.LocalPath!, args);
                if (!result.Success)
                    throw new InvalidOperationException(result.ErrorMessage);
            }
        }
        finally
        {
            // The refresh also runs after a failure, so the shown state matches what git left
            // behind.
            await repositories.RefreshAsync(entity);
        }
    }
}
