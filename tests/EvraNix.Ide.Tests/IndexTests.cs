/*
 * Exercises the C# symbol index and the help, search, NuGet and source-monitor UI built on it.
 * Most tests create a git repository with one SDK-style project holding the Greeter source. They
 * index it through CSharpIndexingService into SymbolIndexDb, then check either the database rows
 * or what components render from them. Indexing covers the project's own source types and the
 * types of its referenced packages, and re-running it on an unchanged project reports Skipped.
 * Components render through bUnit, and the tests wait for asynchronous indexing, searches and
 * dialogs before asserting.
 */
using EvraNix.CSharp.Services;
using EvraNix.EventAggregator;
using EvraNix.Ide.Blazor.Common;
using EvraNix.Ide.Blazor.Help;
using EvraNix.Ide.Blazor.Nuget;
using EvraNix.Ide.Blazor.Search;
using EvraNix.Ide.Blazor.Shortcuts;
using EvraNix.Ide.Blazor.SourceMonitor;
using EvraNix.Ide.Indexing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Extensions;

namespace EvraNix.Ide.Tests;

public class IndexTests : IdeTestContext
{
    private const string Greeter = """
        namespace Lib;

        /// <summary>Greets people by <see cref="Name"/>.</summary>
        public class Greeter
        {
            /// <summary>Returns a greeting.</summary>
            public string Greet(string name) => "Hello " + name;

            public string Name { get; init; } = "";

            private void Hidden() { }
            int _count;
        }

        public record struct Point(int X, int Y);
        public record Shape(string Name);
        public interface IShape { }
        public enum Color { Red }
        public delegate void Changed(int value);
        """;

    /// <summary>
    /// A minimal SDK project. Its PackageId and Version are expected to become the stored package
    /// name and version, and references are raw XML placed inside the ItemGroup.
    /// </summary>
    private string Project(string name, string version = "1.0.0", string references = "") =>
        $"<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><PackageId>{name}</PackageId><Version>{version}</Version></PropertyGroup><ItemGroup>{references}</ItemGroup></Project>";

    /// <summary>
    /// The file under obj must not be indexed, which keeps the count at six source types. The
    /// origin supplies the repository row's URL, and README.md its readme path.
    /// </summary>
    private string CreateLibraryRepository() => Git.CreateRepository(Workspace, "lib", new()
    {
        ["README.md"] = "# Lib\n\nThe *library*.\n",
        ["src/Lib/Lib.csproj"] = Project("Acme.Lib", references: "<PackageReference Include=\"Markdig\" Version=\"1.6.0\" />"),
        ["src/Lib/Greeter.cs"] = Greeter,
        ["src/Lib/obj/Generated.cs"] = "public class Generated { }",
    }, Path.Combine(Temp.Path, "lib-origin.git"));

    [Fact]
    public void Indexing_reads_source_types_and_package_types_and_skips_unchanged_projects()
    {
        var folder = CreateLibraryRepository();
        var indexer = Get<CSharpIndexingService>();
        var project = Path.Combine(folder, "src/Lib/Lib.csproj");

        // The same project indexed three times: the first run indexes, the second finds nothing
        // changed, and the third follows the appended class.
        var first = indexer.IndexProject(project);
        var second = indexer.IndexProject(project);
        File.AppendAllText(Path.Combine(folder, "src/Lib/Greeter.cs"), "\npublic class Added { }\n");
        var third = indexer.IndexProject(project);

        Assert.Equal((IndexingOutcome.Indexed, 6), (first.Outcome, first.SourceTypes));
        // Package types come from the referenced package, so any count above ten shows that the
        // reference was resolved and read.
        Assert.True(first.PackageTypes > 10);
        Assert.Equal(IndexingOutcome.Skipped, second.Outcome);
        // After a source-only change the count rises from 6 to 7, and no package types are read
        // again.
        Assert.Equal((IndexingOutcome.Indexed, 7, 0), (third.Outcome, third.SourceTypes, third.PackageTypes));
        var db = Get<SymbolIndexDb>();
        // The kind strings tell record struct apart from record class.
        Assert.Equal(["class", "record struct", "record class", "interface", "enum", "delegate"],
            new[] { "Lib.Greeter", "Lib.Point", "Lib.Shape", "Lib.IShape", "Lib.Color", "Lib.Changed" }.Select(n => db.LookupByFullName(n).Single().Kind));
        var greeter = db.LookupByFullName("Lib.Greeter").Single();
        // The see cref element becomes the plain word Name in the stored documentation.
        Assert.Equal(("Greets people by Name.", 4, "Acme.Lib"), (greeter.Documentation, greeter.SourceLine, greeter.PackageName));
        // Only the two public members are stored; Order makes the check independent of storage
        // order.
        Assert.Equal(["Greet method", "Name property"], db.GetMembers(greeter.Id).Select(m => $"{m.Name} {m.Kind}").Order());
        // The positional parameters of a record struct become properties with get and set, so X's
        // signature reads int X { get; set; }.
        Assert.Equal("int X { get; set; }", db.GetMembers(db.LookupByFullName("Lib.Point").Single().Id)[0].Signature);
        Assert.Contains(PackageTypeReader.Read("Humanizer.Core", "3.0.10")!, t => t.FullName == "Humanizer.TimeOnlyToClockNotationExtensions");
        Assert.Equal(new SymbolIndexDb.RepositoryRow("lib", folder, Path.Combine(Temp.Path, "lib-origin.git"), Path.Combine(folder, "README.md")), db.GetRepository("lib"));
        // A package type has no source file, but it still carries documentation text.
        Assert.Null(db.LookupByFullName("Markdig.Markdown").Single().SourceFile);
        Assert.Contains("markdown", db.LookupByFullName("Markdig.Markdown").Single().Documentation, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Help_page_indexes_a_folder_finds_symbols_and_truncates()
    {
        CreateLibraryRepository();
        var provider = RenderProviders();
        var page = Render<HelpPage>().WaitForIdle();

        page.FindAll("button").First(b => b.TextContent.Contains("Index Folder")).Click();
        // The button opens an InputDialog inside the provider; the test waits for it before
        // entering the folder.
        provider.WaitForState(() => provider.FindComponents<InputDialog>().Count == 1);
        var input = provider.FindComponent<InputDialog>();
        await input.InvokeAsync(() => input.FindComponent<MudTextField<string>>().Instance.ValueChanged.InvokeAsync(Workspace));
        provider.FindAll("button").First(b => b.TextContent.Contains("OK")).Click();
        // Scanning the workspace finds the one lib project; the 30-second timeout allows for
        // reading package types.
        page.WaitForAssertion(() => Assert.Contains("Done: 1 projects scanned, 1 newly indexed, 0 errors", page.Markup), TimeSpan.FromSeconds(30));
        // The stats line formats the symbol count with N0 digit grouping, so the expected text is
        // built from the database's own count.
        Assert.Contains($"{Get<SymbolIndexDb>().GetStats().SymbolCount:N0} types", page.Markup);

        var search = page.FindComponent<MudAutocomplete<HelpSearchAutocomplete.HelpItem>>();
        var items = (await page.InvokeAsync(() => search.Instance.SearchFunc!("greet", CancellationToken.None))).ToList();
        // Types come first, and members are shown as Name (Type).
        Assert.Equal(["Lib.Greeter", "Greet (Lib.Greeter)"], items.Select(i => i.DisplayName));
        // Choosing a member navigates to its type's help URL and sets ScrollToAnchor to the member
        // heading id, here greet-method.
        await page.InvokeAsync(() => search.Instance.ValueChanged.InvokeAsync(items[1]));
        page.WaitForAssertion(() => Assert.NotNull(page.Find("h3#greet-method")));
        Assert.EndsWith("/help/Lib.Greeter", Get<NavigationManager>().Uri);
        Assert.Equal("greet-method", page.FindComponent<HelpContentViewer>().Instance.ScrollToAnchor);

        page.WaitForIdle().FindAll("button").First(b => b.TextContent.Contains("Truncate Index")).Click();
        // Truncating asks for confirmation; WaitForAssertion retries the click until the dialog's
        // Truncate button has rendered.
        provider.WaitForAssertion(() => provider.FindAll("button").First(b => b.TextContent.Contains("Truncate")).Click());
        page.WaitForAssertion(() => Assert.Contains("Index truncated.", page.Markup));
        Assert.Contains("0 types", page.Markup);
    }

    [Fact]
    public void Help_page_opened_for_a_symbol_shows_it_and_an_empty_folder_is_reported()
    {
        Get<CSharpIndexingService>().IndexProject(Path.Combine(CreateLibraryRepository(), "src/Lib/Lib.csproj"));

        // The Symbol parameter opens that type's help directly, without a search.
        var page = Render<HelpPage>(p => p.Add(h => h.Symbol, "Lib.Greeter"));
        page.WaitForAssertion(() => Assert.Contains("Returns a greeting.", page.Markup));

        // Temp.Write returns the file path, and cutting off "readme.txt" leaves the folder with
        // its trailing separator. A folder with no projects yields zero totals rather than an
        // error.
        var empty = Get<CSharpIndexingService>().IndexFolderAsync(Temp.Write("empty/readme.txt", "x")[..^"readme.txt".Length]).Result;
        Assert.Equal(0, empty.TotalProjects);
    }

    [Fact]
    public async Task Cancelling_a_running_index_ends_it()
    {
        CreateLibraryRepository();
        var indexer = Get<CSharpIndexingService>();
        var changes = new List<string?>();
        indexer.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        var running = indexer.IndexFolderAsync(Workspace);
        // Cancelling right after the start: the task must end with an OperationCanceledException
        // or a subclass, and no repository row may be written.
        indexer.CancelIndexing();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        Assert.False(indexer.IsIndexing);
        // The first change notification is IsIndexing, raised when the run begins.
        Assert.Equal(nameof(CSharpIndexingService.IsIndexing), changes[0]);
        Assert.Empty(Get<SymbolIndexDb>().ListRepositories());
    }

    [Fact]
    public void Member_headings_get_the_ids_the_help_page_scrolls_to()
    {
        var help = Get<SymbolHelpService>();
        // Rows built by hand, with no database. The operator member checks that an id is built
        // from name and kind even when the name is not a plain word.
        var symbol = new SymbolIndexDb.SymbolRow(1, "Lib.Greeter", "Greeter", "class", "public class Greeter", null, "Acme.Lib", "1.0.0", null, null);
        var members = new List<SymbolIndexDb.MemberRow>
        {
            new(1, 1, "Greet", "method", "string Greet()", "Says hi.", null, null),
            new(2, 1, "op_Addition", "operator", "op_Addition(a, b)", null, null, null),
        };

        var viewer = Render<HelpContentViewer>(p => p.Add(v => v.HelpMarkdown, help.FormatFullHelp(symbol, members)));

        foreach (var member in members)
            Assert.NotNull(viewer.Find("#" + (member.Name + "-" + member.Kind).ToLowerInvariant().Replace(' ', '-')));
    }

    [Fact]
    public async Task Repository_search_lists_filters_and_opens_indexed_repositories()
    {
        var folder = CreateLibraryRepository();
        Get<CSharpIndexingService>().IndexProject(Path.Combine(folder, "src/Lib/Lib.csproj"));
        var page = Render<RepositorySearchPage>();
        // Waits until the repository list shows the indexed repository's type count.
        page.WaitForAssertion(() => Assert.Contains("6 types", page.Markup));

        // lib-origin occurs only in the origin URL, so one card shows that the filter matches URLs
        // as well as names.
        await page.InvokeAsync(() => page.FindComponent<MudTextField<string>>().Instance.ValueChanged.InvokeAsync("lib-origin"));
        Assert.Single(page.FindAll(".mud-card"));
        await page.InvokeAsync(() => page.FindComponent<MudTextField<string>>().Instance.ValueChanged.InvokeAsync("nothing"));
        Assert.Empty(page.FindAll(".mud-card"));

        // Setting RepoName switches to that repository's detail view.
        page.Render(p => p.Add(r => r.RepoName, "lib"));
        page.WaitForAssertion(() => Assert.Contains("Types (6)", page.Markup));
        // The README markdown is rendered, so *library* becomes an em element.
        Assert.Contains("<em>library</em>", page.Markup);
        Assert.Contains(folder, page.Markup);
        page.FindAll("tr.cursor-pointer").First(r => r.TextContent.Contains("Lib.Greeter")).Click();
        page.WaitForAssertion(() => Assert.Contains("Returns a greeting.", page.FindComponent<HelpContentViewer>().Markup));
    }

    [Fact]
    public void Help_search_panel_shows_results_and_raises_the_selection()
    {
        long? symbol = null;
        SymbolHelpService.MemberSearchResult? member = null;
        var result = new SymbolHelpService.MemberSearchResult(7, "Greet", "method", "string Greet()", "Says hi.", "Lib.Greeter");
        var panel = Render<HelpSearchPanel>(p => p
            .Add(h => h.SearchQuery, "gre")
            .Add(h => h.SymbolResults, [new(7, "Greeter", "Lib.Greeter", "class", "Greets.", "Acme.Lib", "1.0.0", null, null)])
            .Add(h => h.MemberResults, [result])
            .Add(h => h.OnSymbolSelected, id => symbol = id)
            .Add(h => h.OnMemberSelected, m => member = m));

        Assert.Contains("Types (1)", panel.Markup);
        // The first list item is the type and the second the member; each raises its own callback
        // with its own value.
        panel.FindAll(".mud-list-item")[0].Click();
        panel.FindAll(".mud-list-item")[1].Click();

        Assert.Equal(7, symbol);
        Assert.Equal(result, member);
    }

    [Fact]
    public void Search_overlay_finds_types_and_publishes_the_chosen_one()
    {
        Get<CSharpIndexingService>().IndexProject(Path.Combine(CreateLibraryRepository(), "src/Lib/Lib.csproj"));
        var events = Get<IEventAggregator>();
        SearchCompleted? completed = null;
        events.GetEvent<SearchCompleted>().Subscribe(e => completed = e);
        // RequireSourceFile limits results to types that have a source file.
        var overlay = Render<SearchOverlay>(p => p.Add(o => o.RequireSourceFile, true));

        // Publishing Ctrl+F as a ShortcutFired event opens the overlay.
        overlay.InvokeAsync(() => events.GetEvent<ShortcutFired>().Publish(new ShortcutFired { Shortcut = "Ctrl+F" }));
        // Markdig.Markdown comes from a package and has no source file, so it is filtered out and
        // nothing is listed.
        overlay.InvokeAsync(() => overlay.FindComponent<MudTextField<string>>().Instance.ValueChanged.InvokeAsync("Markdown"));
        Assert.Empty(overlay.FindAll(".search-overlay-item"));
        overlay.InvokeAsync(() => overlay.FindComponent<MudTextField<string>>().Instance.ValueChanged.InvokeAsync("e"));
        var names = overlay.FindAll(".search-overlay-name").Select(n => n.TextContent).ToList();
        Assert.Contains("Greeter", names);
        // ArrowDown moves the highlight from the first result to the second, and Enter publishes
        // that result. The last segment of its FullName must therefore equal the second shown
        // name.
        overlay.InvokeAsync(() => overlay.FindComponent<MudTextField<string>>().Instance.OnKeyDown.InvokeAsync(new KeyboardEventArgs { Key = "ArrowDown" }));
        overlay.InvokeAsync(() => overlay.FindComponent<MudTextField<string>>().Instance.OnKeyDown.InvokeAsync(new KeyboardEventArgs { Key = "Enter" }));

        Assert.Equal(names[1], completed!.FullName.Split('.')[^1]);
        Assert.Empty(overlay.FindAll(".search-overlay-panel"));
    }

    [Fact]
    public async Task Nuget_panel_updates_references_to_our_latest_version()
    {
        var folder = Git.CreateRepository(Workspace, "acme", new()
        {
            ["Lib/Lib.csproj"] = Project("Acme.Lib", "1.9.0"),
            ["Lib/Lib.cs"] = "namespace Acme; public class Lib { }",
            ["App/App.csproj"] = Project("Acme.App", references: "<PackageReference Include=\"Acme.Lib\" Version=\"1.9.0\" />"),
        });
        var indexer = Get<CSharpIndexingService>();
        // Lib is indexed at 1.9.0 and then re-indexed at 1.10.0, while App still references 1.9.0.
        // The row must show 1.10.0 as latest even though "1.10.0" sorts before "1.9.0" as text.
        indexer.IndexProject(Path.Combine(folder, "Lib/Lib.csproj"));
        File.WriteAllText(Path.Combine(folder, "Lib/Lib.csproj"), Project("Acme.Lib", "1.10.0"));
        await indexer.IndexFolderAsync(folder);
        Render<MudPopoverProvider>();
        Render<MudSnackbarProvider>();
        var panel = Render<NugetPackagesPanel>();

        var row = panel.FindAll("tr").First(r => r.TextContent.Contains("Acme.Lib"));
        Assert.Contains("1.10.0", row.TextContent);
        row.Click();
        panel.WaitForAssertion(() => Assert.Contains("App", panel.Markup));
        Assert.True(panel.Markup.IndexOf("1.10.0", StringComparison.Ordinal) < panel.Markup.LastIndexOf("1.9.0", StringComparison.Ordinal));
        // Ticks the panel's second checkbox before updating.
        await panel.InvokeAsync(() => panel.FindComponents<MudCheckBox<bool>>()[1].Instance.ValueChanged.InvokeAsync(true));
        panel.FindAll("button").First(b => b.TextContent.Contains("Update Selected")).Click();

        // Updating rewrites the Version attribute in App.csproj. Afterwards the row reports up to
        // date and the checkbox is cleared.
        panel.WaitForAssertion(() => Assert.Contains("Version=\"1.10.0\"", File.ReadAllText(Path.Combine(folder, "App/App.csproj"))));
        panel.WaitForAssertion(() => Assert.Contains("up to date", panel.FindAll("tr").First(r => r.TextContent.Contains("Acme.Lib")).TextContent));
        Assert.False(panel.FindComponents<MudCheckBox<bool>>()[1].Instance.GetState(x => x.Value));
    }

    [Fact]
    public async Task Source_monitor_shows_changes_and_reindexes_the_changed_project()
    {
        var folder = CreateLibraryRepository();
        Get<CSharpIndexingService>().IndexProject(Path.Combine(folder, "src/Lib/Lib.csproj"));
        // DefaultWatchPath sets the folder that Start will watch.
        var panel = Render<SourceMonitorPanel>(p => p.Add(s => s.DefaultWatchPath, folder));

        panel.FindAll("button").First(b => b.TextContent.Contains("Start")).Click();
        Assert.Contains("Watching", panel.Markup);
        // Appending a class changes the indexed project's source while it is being watched.
        await File.AppendAllTextAsync(Path.Combine(folder, "src/Lib/Greeter.cs"), "\npublic class Later { }\n");

        // The change is first listed by its repository-relative path, and the owning project is
        // re-indexed after that, hence the longer second timeout.
        panel.WaitForAssertion(() => Assert.Contains("src/Lib/Greeter.cs", panel.Markup), TimeSpan.FromSeconds(5));
        panel.WaitForAssertion(() => Assert.Contains("Indexed 1/1 projects", panel.Markup), TimeSpan.FromSeconds(15));
        // The new class is in the index only if the re-index really read the changed file.
        Assert.Single(Get<SymbolIndexDb>().LookupByFullName("Lib.Later"));
        panel.WaitForIdle().FindAll("button").First(b => b.TextContent.Contains("Stop")).Click();
        panel.WaitForAssertion(() => Assert.False(Get<CSharpIndexingService>().IsWatching));
    }
}
