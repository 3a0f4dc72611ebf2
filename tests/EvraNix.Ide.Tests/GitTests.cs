/*
 * Exercises the git side of the IDE against real repositories, which the Git helper creates in a
 * temporary workspace. It covers the read model that discovers repositories, the porcelain status
 * parser and how git failures are reported. It also covers the commit, history, repository card
 * and file explorer components, and the events for files changed on disk and chosen search
 * results. Each test inherits its own service container and workspace from IdeTestContext, so
 * repositories, the user profile and event subscriptions never carry over between tests. UI steps
 * wait with WaitForAssertion or WaitForIdle before clicking, because git work finishes
 * asynchronously and each re-render replaces the handlers.
 */
using EvraNix.CSharp.Services;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Blazor;
using EvraNix.Ide.Blazor.Events;
using EvraNix.Ide.Blazor.Git;
using EvraNix.Ide.Blazor.Search;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using MicroPlumberd;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using FileExplorerComponent = EvraNix.Ide.Blazor.FileExplorer.FileExplorer;

namespace EvraNix.Ide.Tests;

public class GitTests : IdeTestContext
{
    /// <summary>
    /// Two files, one at the root and one in a subfolder. Later assertions rely on these exact
    /// contents: for example, discarding and reverting must bring README.md back to "# Demo\n".
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["README.md"] = "# Demo\n",
        ["src/App.cs"] = "class App { }\n",
    };

    [Fact]
    public async Task Workspace_repositories_are_read_from_git_with_stable_ids()
    {
        // The helper also initializes a bare origin at this path and adds it as the remote, so the
        // read model must report the same path as RepositoryUrl.
        Git.CreateRepository(Workspace, "demo", Files, Path.Combine(Temp.Path, "origin.git"));
        // A plain folder beside the repository, which the read model must skip, so that Items ends
        // up with exactly one entry.
        Directory.CreateDirectory(Path.Combine(Workspace, "not-a-repo"));
        var model = Get<GitRepositoryReadModel>();

        await model.LoadWorkspaceAsync(Workspace);

        var repo = Assert.Single(model.Items);
        // A freshly committed repository on branch main with a clean tree is expected to report
        // Cloned.
        Assert.Equal(("demo", "main", GitRepoStatus.Cloned), (repo.Name, repo.CurrentBranch, repo.Status));
        Assert.Equal(Path.Combine(Temp.Path, "origin.git"), repo.RepositoryUrl);
        Assert.Equal(Git.Run(repo.LocalPath!, "rev-parse", "HEAD").Trim(), repo.CurrentCommit);
        // Ids depend only on the folder path, so FromPath on the same folder must reproduce the id
        // the read model assigned.
        Assert.Equal(GitRepositoryId.FromPath(Path.Combine(Workspace, "demo")), repo.Id);

        var fs = Get<IGitFileSystem>();
        // A GitPath is a repository id plus a RelativePath; writing through IGitFileSystem changes
        // the working tree, which the refresh below sees.
        await fs.WriteAllTextAsync(repo.Id + (RelativePath)"src/App.cs", "class App { int x; }");
        Assert.Equal("class App { int x; }", await fs.ReadAllTextAsync(repo.Id + (RelativePath)"src/App.cs"));
        // The write alone does not change Status; RefreshAsync re-reads git and turns the modified
        // file into Dirty.
        await model.RefreshAsync(repo);
        Assert.Equal(GitRepoStatus.Dirty, repo.Status);
    }

    [Fact]
    public void Porcelain_status_splits_staged_unstaged_renamed_untracked_and_conflicted()
    {
        // Entries are NUL-separated, as git status --porcelain -z prints them: column one is the
        // index (staged) state and column two the worktree state. A rename entry is followed by
        // its old path, which must be consumed rather than read as a new entry, so old.cs appears
        // nowhere.
        var (staged, unstaged) = GitOperations.ParsePorcelain(
            "M  a.cs\0 M b.cs\0R  new.cs\0old.cs\0?? c d.txt\0UU e.cs\0AM f.cs\0");

        // AM yields two results for f.cs: Added on the staged side and Modified on the unstaged
        // side.
        Assert.Equal([new("a.cs", GitFileStatus.Modified), new("new.cs", GitFileStatus.Renamed), new("f.cs", GitFileStatus.Added)], staged);
        // "??" lands only in the unstaged list as Untracked and "UU" as Conflicted; the space in
        // "c d.txt" survives because -z output is not quoted.
        Assert.Equal([new("b.cs", GitFileStatus.Modified), new("c d.txt", GitFileStatus.Untracked), new("e.cs", GitFileStatus.Conflicted), new("f.cs", GitFileStatus.Modified)], unstaged);
    }

    [Fact]
    public async Task Git_failures_come_back_as_error_messages_and_failing_commands_throw()
    {
        var repo = await AddRepositoryAsync("demo", Files);

        // Temp.Path is outside any repository, so git fails; ListCommitsAsync is expected to
        // return Success false with git's message instead of throwing.
        var result = await Get<IGitOperations>().ListCommitsAsync(Temp.Path, 5);
        // The repository has no origin remote, so sending PushCommits through the command bus must
        // throw, with the remote name in the message.
        var push = await Assert.ThrowsAsync<InvalidOperationException>(() => Get<ICommandBus>().SendAsync(repo.Id, new PushCommits()));

        Assert.False(result.Success);
        Assert.Contains("not a git repository", result.ErrorMessage);
        Assert.Contains("origin", push.Message);
    }

    [Fact]
    public async Task Commit_dialog_stages_commits_and_pushes()
    {
        // withOrigin creates demo-origin.git, so the final push has a target.
        var repo = await AddRepositoryAsync("demo", Files, withOrigin: true);
        // One modified tracked file and one untracked file make two unstaged changes.
        File.WriteAllText(Path.Combine(repo.LocalPath!, "README.md"), "# Changed\n");
        File.WriteAllText(Path.Combine(repo.LocalPath!, "new.txt"), "new\n");
        var provider = RenderProviders();
        await provider.InvokeAsync(() => Get<IDialogService>().ShowAsync<CommitDialog>("Commit", new DialogParameters<CommitDialog>
        {
            { x => x.LocalPath, (string)repo.LocalPath! },
            { x => x.RepositoryId, repo.Id }
        }));

        provider.WaitForAssertion(() => Assert.Contains("Unstaged Changes (2)", provider.Markup));
        // Ticking the first checkbox selects one file, so Stage moves only that file, leaving one
        // staged change.
        provider.Find("input[type=checkbox]").Change(true);
        provider.WaitForIdle().Find("button[title='Stage']").Click();
        provider.WaitForAssertion(() => Assert.Contains("Staged Changes (1)", provider.Markup));
        // After the selected file is staged, no Stage Selected button is expected.
        Assert.DoesNotContain("Stage Selected", provider.Markup);
        // Stage All, Unstage All, then Stage All again round-trip both files, checking that the
        // counts follow each git call.
        provider.WaitForIdle().FindAll("button").First(b => b.TextContent.Contains("Stage All")).Click();
        provider.WaitForAssertion(() => Assert.Contains("Staged Changes (2)", provider.Markup));
        provider.WaitForIdle().FindAll("button").First(b => b.TextContent.Contains("Unstage All")).Click();
        provider.WaitForAssertion(() => Assert.Contains("Unstaged Changes (2)", provider.Markup));
        provider.WaitForIdle().FindAll("button").First(b => b.TextContent.Contains("Stage All")).Click();
        provider.WaitForAssertion(() => Assert.Contains("Staged Changes (2)", provider.Markup));
        // Fields are taken by position: message textarea, author name, author email. Reordering
        // them in the dialog breaks these lookups.
        var fields = provider.WaitForIdle().FindComponents<MudTextField<string>>();
        fields[0].Find("textarea").Input("Update readme");
        fields[1].Find("input").Input("Ann");
        fields[2].Find("input").Input("ann@example.com");
        provider.WaitForIdle().FindAll("button").First(b => b.TextContent.Contains("Commit & Push")).Click();

        // The dialog closes only once commit and push have both finished; the longer timeout
        // covers the two git processes.
        provider.WaitForAssertion(() => Assert.Empty(provider.FindAll(".mud-dialog")), TimeSpan.FromSeconds(10));
        Assert.Equal("Update readme|Ann", Git.Run(repo.LocalPath!, "log", "-1", "--format=%s|%an").Trim());
        // The bare origin's main must now point at the local HEAD commit, which proves the push
        // happened.
        Assert.Equal(Git.Run(repo.LocalPath!, "rev-parse", "HEAD"), Git.Run(Path.Combine(Temp.Path, "demo-origin.git"), "rev-parse", "main"));
        // The author name entered in the dialog is expected to be saved to UserProfileService.
        Assert.Equal("Ann", Get<UserProfileService>().AuthorName);
    }

    [Fact]
    public async Task Commit_dialog_shows_a_failed_push_after_the_commit()
    {
        // No origin this time, so the push after the commit must fail.
        var repo = await AddRepositoryAsync("demo", Files);
        File.WriteAllText(Path.Combine(repo.LocalPath!, "README.md"), "# Changed\n");
        // Staged beforehand, so the dialog opens with one staged change and needs no staging
        // clicks.
        Git.Run(repo.LocalPath!, "add", "-A");
        // The author fields come prefilled from the profile, leaving only the message to enter.
        Get<UserProfileService>().AuthorName = "Ann";
        Get<UserProfileService>().AuthorEmail = "ann@example.com";
        var provider = RenderProviders();
        await provider.InvokeAsync(() => Get<IDialogService>().ShowAsync<CommitDialog>("Commit", new DialogParameters<CommitDialog>
        {
            { x => x.LocalPath, (string)repo.LocalPath! },
            { x => x.RepositoryId, repo.Id }
        }));
        provider.WaitForAssertion(() => Assert.Contains("Staged Changes (1)", provider.Markup));
        await provider.InvokeAsync(() => provider.FindComponents<MudTextField<string>>()[0].Instance.ValueChanged.InvokeAsync("Change"));

        provider.FindAll("button").First(b => b.TextContent.Contains("Commit & Push")).Click();

        // The commit still happens: the dialog stays open with the push error, and the staged list
        // shows 0 because the commit consumed it.
        provider.WaitForAssertion(() => Assert.Contains("Commit succeeded but push failed:", provider.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("Staged Changes (0)", provider.Markup);
        Assert.Equal("Change", Git.Run(repo.LocalPath!, "log", "-1", "--format=%s").Trim());
    }

    [Fact]
    public async Task Commit_history_lists_reverts_and_discards()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        File.WriteAllText(Path.Combine(repo.LocalPath!, "README.md"), "# Second\n");
        // A second commit, so the newest history entry has a parent state to revert to.
        Git.Run(repo.LocalPath!, "commit", "-qam", "Second");
        var history = Render<CommitHistory>(p => p.Add(c => c.RepositoryId, repo.Id).Add(c => c.LocalPath, (string)repo.LocalPath!));
        // The progress bar disappears once history has loaded; WaitForIdle then makes sure the
        // click reaches the handlers of the last render.
        history.WaitForAssertion(() => Assert.Empty(history.FindAll(".mud-progress-linear")));
        history.WaitForIdle();

        // Index 0 is the newest commit, Second. Reverting it adds a commit titled Revert "Second"
        // and restores README.md to the first content.
        history.FindAll("button[title='Revert this commit']")[0].Click();
        history.WaitForAssertion(() => Assert.Contains("Revert \"Second\"", history.Markup));
        Assert.Equal("# Demo\n", File.ReadAllText(Path.Combine(repo.LocalPath!, "README.md")));

        history.WaitForAssertion(() => Assert.Empty(history.FindAll(".mud-progress-linear")));
        history.WaitForIdle();
        // One tracked edit and one untracked file: Discard All must undo both and leave the entity
        // back at Cloned.
        File.WriteAllText(Path.Combine(repo.LocalPath!, "README.md"), "dirty");
        File.WriteAllText(Path.Combine(repo.LocalPath!, "untracked.txt"), "x");
        history.FindAll("button").First(b => b.TextContent.Contains("Discard All")).Click();
        history.WaitForAssertion(() => Assert.False(File.Exists(Path.Combine(repo.LocalPath!, "untracked.txt"))));
        Assert.Equal("# Demo\n", File.ReadAllText(Path.Combine(repo.LocalPath!, "README.md")));
        Assert.Equal(GitRepoStatus.Cloned, repo.Status);

        // With LocalPath null the component has no folder; Discard All is then expected to leave
        // "No commits found" showing rather than fail.
        history.Render(p => p.Add(c => c.LocalPath, null));
        history.WaitForIdle().FindAll("button").First(b => b.TextContent.Contains("Discard All")).Click();
        history.WaitForAssertion(() => Assert.Contains("No commits found", history.Markup));
    }

    [Fact]
    public async Task Repository_card_offers_refs_and_follows_the_entity()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        // One extra branch and one tag give the ref pickers known content.
        Git.Run(repo.LocalPath!, "branch", "feature");
        Git.Run(repo.LocalPath!, "tag", "v1.0");
        string? checkedOut = null;
        var fetched = false;
        // The autocompletes need a popover provider rendered in the same context.
        Render<MudPopoverProvider>();
        var card = Render<GitRepositoryCard>(p => p
            .Add(c => c.RepositoryId, repo.Id)
            .Add(c => c.OnCheckout, refName => checkedOut = refName)
            .Add(c => c.OnFetch, () => fetched = true));
        // Count - 1 == 2 means three autocompletes; the test uses the first for branches and the
        // second for tags.
        card.WaitForAssertion(() => Assert.Equal(2, card.FindComponents<MudAutocomplete<string>>().Count - 1));

        var branches = await card.InvokeAsync(() => card.FindComponents<MudAutocomplete<string>>()[0].Instance.SearchFunc!("", CancellationToken.None));
        // An empty query returns every local branch in sorted order, so feature comes before main.
        Assert.Equal(["feature", "main"], branches);
        await card.InvokeAsync(() => card.FindComponents<MudAutocomplete<string>>()[1].Instance.ValueChanged.InvokeAsync("v1.0"));
        // After the tag is chosen and Pull is clicked, OnCheckout is expected to have received
        // v1.0 and OnFetch to have fired.
        card.FindAll("button").First(b => b.TextContent.Contains("Pull")).Click();
        Assert.Equal("v1.0", checkedOut);
        Assert.True(fetched);

        // The avatar class follows Status: success for Cloned. Setting Status directly on the
        // entity must re-render the card with error.
        Assert.Contains("success", card.Find(".mud-avatar").ClassName);
        await card.InvokeAsync(() => repo.Status = GitRepoStatus.Error);
        card.WaitForAssertion(() => Assert.Contains("error", card.Find(".mud-avatar").ClassName));
    }

    [Fact]
    public async Task File_explorer_shows_the_tree_with_git_status_and_publishes_the_chosen_file()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        File.WriteAllText(Path.Combine(repo.LocalPath!, "src/App.cs"), "class App { int x; }");
        FileSelectedEvent? selected = null;
        Get<IEventAggregator>().GetEvent<FileSelectedEvent>().Subscribe(e => selected = e);
        GitPath? bound = null;
        var explorer = Render<FileExplorerComponent>(p => p.Add(c => c.RepositoryId, repo.Id).Add(c => c.SelectedFilePathChanged, path => bound = path));

        // The top level lists the src folder before README.md, with empty text nodes dropped;
        // App.cs only shows up after src is expanded.
        explorer.WaitForAssertion(() => Assert.Equal(["src", "README.md"], explorer.FindAll(".file-tree-node .mud-typography-body2").Select(n => n.TextContent).Where(t => t.Length > 0)));
        explorer.FindAll(".file-tree-node")[0].Click();
        explorer.WaitForAssertion(() => Assert.Contains("App.cs", explorer.Markup));
        // Only the modified App.cs gets a status caption, M; the unchanged README has none, so
        // Single holds.
        Assert.Equal("M", explorer.FindAll(".mud-typography-caption").Single().TextContent);
        explorer.FindAll(".file-tree-node").Single(n => n.TextContent.Contains("App.cs")).Click();

        // Clicking a file both publishes FileSelectedEvent and raises SelectedFilePathChanged with
        // the same GitPath.
        Assert.Equal(repo.Id + (RelativePath)"src/App.cs", selected!.Path);
        Assert.Equal(selected.Path, bound);
        // Switching RepositoryId to a folder that is not a repository empties the tree.
        explorer.Render(p => p.Add(c => c.RepositoryId, GitRepositoryId.FromPath(Temp.Path)));
        Assert.Empty(explorer.FindAll(".file-tree-node"));
    }

    [Fact]
    public async Task A_file_changed_on_disk_is_published()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        // TrySetResult keeps only the first path, so several change events caused by one write are
        // harmless.
        var changed = new TaskCompletionSource<GitPath>();
        Get<IEventAggregator>().GetEvent<GitFileContentChanged>().Subscribe(e => changed.TrySetResult(e.Path));

        // Written straight to disk, bypassing IGitFileSystem, so only watching the repository
        // folder can notice the change.
        File.WriteAllText(Path.Combine(repo.LocalPath!, "src/App.cs"), "class App { }\n// edited elsewhere\n");

        // WaitAsync bounds the wait, so a missing event fails after ten seconds instead of
        // hanging.
        Assert.Equal(repo.Id + (RelativePath)"src/App.cs", await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task A_chosen_search_result_goes_to_its_line_in_the_repository()
    {
        var repo = await AddRepositoryAsync("demo", new()
        {
            ["src/Lib/Lib.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk\"></Project>",
            ["src/Lib/Greeter.cs"] = "namespace Lib;\n\npublic class Greeter { }\n",
        });
        // Indexing records Greeter's absolute source file and line; the processor must map that
        // file back to the repository that contains it.
        Get<CSharpIndexingService>().IndexProject(Path.Combine(repo.LocalPath!, "src/Lib/Lib.csproj"));
        var symbol = Get<SymbolHelpService>().SearchSymbols("Greeter").Single();
        GoToLine? goTo = null;
        var events = Get<IEventAggregator>();
        events.GetEvent<GoToLine>().Subscribe(e => goTo = e);
        // The processor reacts to SearchCompleted while it is alive; using disposes it when the
        // test ends.
        using var processor = Get<SearchCompletedProcessor>();

        events.GetEvent<SearchCompleted>().Publish(new SearchCompleted
        {
            SymbolId = symbol.SymbolId, FullName = symbol.FullName, PackageName = symbol.PackageName,
            PackageVersion = symbol.PackageVersion, SourceFile = symbol.SourceFile, SourceLine = symbol.SourceLine
        });

        Assert.Equal(repo.Id + (RelativePath)"src/Lib/Greeter.cs", goTo!.Path);
        Assert.Equal(3, goTo.Line);
    }
}
