/*
 * Tests the IDE end to end and page by page. AppTests hosts the whole app with
 * WebApplicationFactory over a temporary workspace and checks the home page's script order and
 * every page's status. It then drives the /index endpoint through its Indexed, Skipped and Failed
 * outcomes and reads the /indexing page. The other classes render Blazor components through
 * IdeTestContext: managing repositories from the home page through dialogs, a published GoToLine
 * event that navigates and then reveals the line, and the time navigator.
 */
using System.Net;
using System.Text.Json;
using EvraNix.Ide.Git;
using Microsoft.AspNetCore.Mvc.Testing;

namespace EvraNix.Ide.Tests;

public class AppTests
{
    [Fact]
    public async Task The_app_serves_every_page_and_records_the_projects_a_build_indexes()
    {
        using var temp = new TempFolder();
        var workspace = Path.Combine(temp.Path, "workspace");
        // The repository holds one project with one public class, which is the single source type
        // the index assertions expect.
        var repo = Git.CreateRepository(workspace, "demo", new()
        {
            ["Lib/Lib.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk\"></Project>",
            ["Lib/Greeter.cs"] = "namespace Lib; public class Greeter { }",
        });
        // Both settings point into the temporary folder, so the workspace and index database are
        // removed with it.
        await using var app = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("Ide:Workspace", workspace)
            .UseSetting("Ide:IndexDb", Path.Combine(temp.Path, "index.db")));
        var client = app.CreateClient();

        var home = await client.GetStringAsync("/");
        Assert.Contains("<script src=\"_framework/blazor.web.js\" autostart=\"false\">", home);
        // The Monaco loader must come before the require call that starts Blazor. If the loader is
        // missing, IndexOf gives -1 and the range check fails.
        Assert.InRange(home.IndexOf("_content/BlazorMonaco/lib/monaco-editor/min/vs/loader.js"), 0, home.IndexOf("require(['vs/editor/editor.main'], () => Blazor.start())"));
        Assert.Contains("demo", home);
        foreach (var page in new[] { $"/repo/{GitRepositoryId.FromPath(repo)}", "/tools", "/nuget", "/indexing", "/help", "/repo-search", "/help-search" })
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(page)).StatusCode);

        // The outcome comes back as a number: 0 for Indexed, 1 for Skipped and 2 for Failed.
        async Task<JsonElement> Index(string project) =>
            JsonDocument.Parse(await (await client.PostAsync($"/index?project={Uri.EscapeDataString(project)}&toolchain=linux", null)).Content.ReadAsStringAsync()).RootElement;
        var indexed = await Index(Path.Combine(repo, "Lib/Lib.csproj"));
        // A second request for the unchanged project is expected to be skipped.
        var skipped = await Index(Path.Combine(repo, "Lib/Lib.csproj"));
        // A project path that does not exist is expected to fail, with an error naming it.
        var failed = await Index(Path.Combine(repo, "Missing/Missing.csproj"));

        // The one indexed source type is Greeter.
        Assert.Equal((0, 1), (indexed.GetProperty("outcome").GetInt32(), indexed.GetProperty("sourceTypes").GetInt32()));
        Assert.Equal(1, skipped.GetProperty("outcome").GetInt32());
        Assert.Equal(2, failed.GetProperty("outcome").GetInt32());
        Assert.Contains("Missing", failed.GetProperty("error").GetString());
        var activity = await client.GetStringAsync("/indexing");
        // The store keeps the newest first, so Failed, added last, appears above Skipped.
        Assert.True(activity.IndexOf("Failed", StringComparison.Ordinal) < activity.IndexOf("Skipped", StringComparison.Ordinal));
        // The indexed run shows as one source type and no package types.
        Assert.Contains("1 src / 0 pkg", activity);
    }
}

public class HomePageTests : IdeTestContext
{
    [Fact]
    public async Task Repositories_are_created_renamed_checked_out_and_deleted_from_the_home_page()
    {
        var repo = await AddRepositoryAsync("demo", new() { ["README.md"] = "# Demo\n" });
        // The branch and commit are made outside the IDE, and the page must still show that
        // commit.
        Git.Run(repo.LocalPath!, "branch", "feature");
        Git.Run(repo.LocalPath!, "commit", "--allow-empty", "-qm", "Made in a terminal");
        // Dialogs render in the provider tree, not inside the home page, so they are searched
        // through this handle.
        var dialogs = RenderProviders();
        var home = Render<EvraNix.Ide.App.Components.Pages.Home>();
        home.WaitForAssertion(() => Assert.Contains("Made in a terminal", home.Markup));
        home.WaitForIdle();

        home.FindAll("button").First(b => b.TextContent.Contains("New")).Click();
        dialogs.WaitForState(() => dialogs.FindComponents<MudBlazor.MudTextField<string>>().Count == 1);
        // Setting the value through ValueChanged stands in for typing the name.
        await dialogs.InvokeAsync(() => dialogs.FindComponent<MudBlazor.MudTextField<string>>().Instance.ValueChanged.InvokeAsync("fresh"));
        dialogs.FindAll("button").First(b => b.TextContent.Contains("Create")).Click();
        home.WaitForAssertion(() => Assert.Contains("fresh", home.FindAll(".mud-card-header .mud-typography-h6").Select(h => h.TextContent)));
        Assert.True(Directory.Exists(Path.Combine(Workspace, "fresh", ".git")));

        var card = home.FindComponents<EvraNix.Ide.Blazor.Git.GitRepositoryCard>().First(c => c.Instance.RepositoryId == repo.Id);
        await card.InvokeAsync(() => card.Instance.OnCheckout.InvokeAsync("feature"));
        Assert.Equal("feature", repo.CurrentBranch);
        // The edit call waits for its dialog, so it is awaited only after the dialog is confirmed.
        // The confirm button there is also labelled "Create".
        var renaming = card.InvokeAsync(() => card.Instance.OnEdit.InvokeAsync());
        dialogs.WaitForState(() => dialogs.FindComponents<MudBlazor.MudTextField<string>>().Count == 1);
        await dialogs.InvokeAsync(() => dialogs.FindComponent<MudBlazor.MudTextField<string>>().Instance.ValueChanged.InvokeAsync("renamed"));
        dialogs.FindAll("button").First(b => b.TextContent.Contains("Create")).Click();
        await renaming;
        home.WaitForAssertion(() => Assert.Contains("renamed", home.FindAll(".mud-card-header .mud-typography-h6").Select(h => h.TextContent)));
        await card.InvokeAsync(() => card.Instance.OnDelete.InvokeAsync());

        // After "renamed" is deleted, only the repository created here is left.
        home.WaitForAssertion(() => Assert.Equal(["fresh"], home.FindAll(".mud-card-header .mud-typography-h6").Select(h => h.TextContent)));
    }
}

public class GoToLineTests : IdeTestContext
{
    [Fact]
    public async Task A_go_to_line_opens_the_repository_page_with_that_file()
    {
        var repo = await AddRepositoryAsync("demo", new() { ["src/App.cs"] = "class App { }\n" });
        // The layout is rendered with an empty body because only its GoToLine handling is under
        // test.
        var layout = Render<EvraNix.Ide.App.Components.Layout.MainLayout>(p => p.Add(l => l.Body, (Microsoft.AspNetCore.Components.RenderFragment)(_ => { })));

        await layout.InvokeAsync(() => Get<EvraNix.EventAggregator.IEventAggregator>().GetEvent<EvraNix.Ide.Blazor.Events.GoToLine>()
            .Publish(new EvraNix.Ide.Blazor.Events.GoToLine { Path = repo.Id + (EvraNix.FileSystem.RelativePath)"src/App.cs", Line = 3 }));
        // The file path is escaped in the query string, so '/' appears as %2F.
        layout.WaitForAssertion(() => Assert.EndsWith($"/repo/{repo.Id}?file=src%2FApp.cs&line=3", Get<Microsoft.AspNetCore.Components.NavigationManager>().Uri));

        // The editor starts only after the page has asked for the line, as on a fresh page load.
        var create = JSInterop.SetupVoid("blazorMonaco.editor.create", _ => true);
        var page = Render<EvraNix.Ide.App.Components.Pages.RepositoryPage>(p => p.Add(r => r.Id, repo.Id.Value));
        // Editor creation stays pending until SetVoidResult, so after half a second no reveal may
        // have happened.
        page.WaitForAssertion(() => Assert.Contains("App.cs", page.Find(".tab-header-content").TextContent));
        await Task.Delay(500);
        Assert.DoesNotContain(JSInterop.Invocations, i => i.Identifier == "blazorMonaco.editor.revealLineInCenter");
        await page.InvokeAsync(create.SetVoidResult);
        page.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations, i => i.Identifier == "blazorMonaco.editor.revealLineInCenter" && i.Arguments.Contains(3)));
    }
}

public class RepositoryPageTests : IdeTestContext
{
    [Fact]
    public async Task A_jump_in_time_names_the_commit_at_or_before_it()
    {
        var repo = await AddRepositoryAsync("demo", new() { ["README.md"] = "# Demo\n" });
        var page = Render<EvraNix.Ide.App.Components.Pages.RepositoryPage>(p => p.Add(r => r.Id, repo.Id.Value));
        var navigator = page.FindComponent<EvraNix.Ide.Blazor.Chat.TimeNavigator>();
        // The test waits until the navigator has loaded its commit index before any jump is made.
        page.WaitForState(() => navigator.Instance.Index != null);

        // A time one day ahead lies after the only commit, so that commit is named. A time one
        // year back lies before it, so "No commits" is shown.
        await page.InvokeAsync(() => navigator.Instance.OnJumpToTime.InvokeAsync(DateTimeOffset.UtcNow.AddDays(1)));
        page.WaitForAssertion(() => Assert.Contains("Initial commit ·", page.Markup));
        await page.InvokeAsync(() => navigator.Instance.OnJumpToTime.InvokeAsync(DateTimeOffset.UtcNow.AddYears(-1)));
        page.WaitForAssertion(() => Assert.Contains("No commits", page.Markup));
    }
}
