/*
 * Exercises the repository editor in bUnit: opening files as tabs by their kind, marking and
 * saving edits, reloading files changed on disk, and C# IntelliSense. Each UI test opens the
 * editor through OpenEditorAsync, selects files by publishing FileSelectedEvent, and answers the
 * editor's JavaScript calls through bUnit's JSInterop setups, chiefly getValue, which supplies the
 * editor's text on save. The language-service test calls ICSharpLanguageService directly. The last
 * test runs csharp-intellisense.js under NodeScript against a minimal monaco object to check what
 * it sends to .NET and to the editor.
 */
using BlazorMonaco.Editor;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Blazor.Editor;
using EvraNix.Ide.Blazor.Events;
using EvraNix.Ide.Git;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Repositories;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using RepositoryEditorComponent = EvraNix.Ide.Blazor.RepositoryEditor.RepositoryEditor;

namespace EvraNix.Ide.Tests;

public class EditorTests : IdeTestContext
{
    /// <summary>
    /// One file per kind: a project and a C# file for IntelliSense, markdown, a png by extension
    /// with text content, and a file containing a NUL character that the editor reports as binary.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["App/App.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><ImplicitUsings>enable</ImplicitUsings></PropertyGroup></Project>",
        ["App/Program.cs"] = "namespace App;\n\n/// <summary>Starts the app.</summary>\npublic class Program\n{\n    public static void Main() => Console.WriteLine(\"hi\");\n}\n",
        ["README.md"] = "# Readme\n\nSome *text*.\n",
        ["logo.png"] = "not really a png",
        ["data.bin"] = "binary\0content",
    };

    /// <summary>
    /// Set by OpenEditorAsync; the dialog lookups use it with ! and so need that call first.
    /// </summary>
    private IRenderedComponent<MudDialogProvider>? _dialogs;

    private async Task<(GitRepositoryEntity Repo, IRenderedComponent<RepositoryEditorComponent> Editor)> OpenEditorAsync()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        _dialogs = RenderProviders();
        // The editor is opened with ShowChatDefault set to false.
        return (repo, Render<RepositoryEditorComponent>(p => p.Add(e => e.RepositoryId, repo.Id).Add(e => e.ShowChatDefault, false)));
    }

    /// <summary>
    /// Publishes the selection through the editor's own event aggregator, on its renderer
    /// dispatcher.
    /// </summary>
    private static Task Select(IRenderedComponent<RepositoryEditorComponent> editor, GitPath path) =>
        editor.InvokeAsync(() => editor.Services.GetRequiredService<IEventAggregator>().GetEvent<FileSelectedEvent>().Publish(new FileSelectedEvent { Path = path }));

    [Fact]
    public async Task Chosen_files_open_in_tabs_by_their_kind()
    {
        var (repo, editor) = await OpenEditorAsync();

        await Select(editor, repo.Id + (RelativePath)"App/Program.cs");
        // ConstructionOptions is called with a null editor just to read the language it picks for
        // Program.cs.
        editor.WaitForAssertion(() => Assert.Equal("csharp", editor.FindComponent<StandaloneCodeEditor>().Instance.ConstructionOptions(null!).Language));
        await Select(editor, repo.Id + (RelativePath)"README.md");
        // The markdown view renders HTML, so *text* becomes an em element.
        editor.WaitForAssertion(() => Assert.Contains("<em>text</em>", editor.FindComponent<MonacoEditor>().Markup));
        // Reselecting Program.cs must not open a second tab: the tab list below names it once.
        await Select(editor, repo.Id + (RelativePath)"App/Program.cs");
        await Select(editor, repo.Id + (RelativePath)"logo.png");
        // The png is shown as a base64 data URI, though its bytes are only text.
        editor.WaitForAssertion(() => Assert.StartsWith("data:image/png;base64,", editor.Find("img").GetAttribute("src")));
        await Select(editor, repo.Id + (RelativePath)"data.bin");
        editor.WaitForAssertion(() => Assert.Contains("Binary file cannot be displayed", editor.Markup));

        // Tab titles come in opening order; spans with MudBlazor classes and empty texts are
        // filtered out.
        Assert.Equal(["Program.cs", "README.md", "logo.png", "data.bin"], editor.FindAll(".tab-header-content span:not([class*=mud])").Select(s => s.TextContent).Where(t => t.Length > 0));
        // The last selected file stays the one shown.
        Assert.Contains("data.bin", editor.FindComponent<MonacoEditor>().Markup);
    }

    [Fact]
    public async Task Edits_mark_the_tab_and_save_writes_the_file()
    {
        var (repo, editor) = await OpenEditorAsync();
        var path = repo.Id + (RelativePath)"README.md";
        // On save the editor's text is read through getValue, so this result is what each save
        // must write.
        JSInterop.Setup<string>("blazorMonaco.editor.getValue", _ => true).SetResult("# Saved\n");
        await Select(editor, path);
        editor.WaitForState(() => editor.FindComponents<StandaloneCodeEditor>().Count == 1);
        var monaco = editor.FindComponent<StandaloneCodeEditor>();

        // Three ways to save the active tab: the save button and the save-all button, both found
        // by icon path fragments, and the keyboard shortcut handler.
        foreach (var save in new Action[]
        {
            () => editor.FindAll("button").First(b => b.InnerHtml.Contains("M17 3H5c-1.11")).Click(),
            () => editor.FindAll("button").First(b => b.InnerHtml.Contains("M19 12v7H5v-7H3v7")).Click(),
            () => editor.InvokeAsync(() => editor.FindComponent<EditorTabContainer>().Instance.HandleSaveShortcut()).Wait(),
        })
        {
            // Each round resets the file so the later check proves this round's save wrote it.
            File.WriteAllText(Path.Combine(repo.LocalPath!, "README.md"), "# Before\n");
            // Lets the editor settle after the outside write before the edit is raised, so no
            // pending reaction lands on top of the modified mark.
            editor.WaitForIdle();
            // Raising the change event by hand is what marks the tab modified; no real typing
            // happens.
            await editor.InvokeAsync(() => monaco.Instance.OnDidChangeModelContent.InvokeAsync(new ModelContentChangedEvent()));
            editor.WaitForAssertion(() => Assert.NotNull(editor.Find(".modified-tab")));
            save();
            editor.WaitForAssertion(() => Assert.Empty(editor.FindAll(".modified-tab")));
            Assert.Equal("# Saved\n", File.ReadAllText(Path.Combine(repo.LocalPath!, "README.md")));
        }

        // An empty editor text is kept as a real edit: the tab turns modified and the saved text
        // is not pushed back into the editor.
        JSInterop.Setup<string>("blazorMonaco.editor.getValue", _ => true).SetResult(""); // the user cleared the file
        await editor.InvokeAsync(() => monaco.Instance.OnDidChangeModelContent.InvokeAsync(new ModelContentChangedEvent()));
        editor.WaitForAssertion(() => Assert.NotNull(editor.Find(".modified-tab")));
        editor.WaitForIdle();
        Assert.DoesNotContain(JSInterop.Invocations, i => i.Identifier == "blazorMonaco.editor.setValue" && i.Arguments.Contains("# Saved\n"));

        // A directory under the file's name makes the write fail.
        File.Delete(Path.Combine(repo.LocalPath!, "README.md"));
        Directory.CreateDirectory(Path.Combine(repo.LocalPath!, "README.md")); // the file can't be written
        editor.FindAll("button").First(b => b.InnerHtml.Contains("M17 3H5c-1.11")).Click();
        var snackbar = editor.Services.GetRequiredService<ISnackbar>();
        // A failed save shows one snackbar and leaves the tab open and still modified.
        editor.WaitForAssertion(() => Assert.Contains("Could not save README.md", snackbar.ShownSnackbars.Single().Message));
        Assert.NotNull(editor.Find(".modified-tab"));
        Assert.Single(editor.FindComponents<StandaloneCodeEditor>());
        snackbar.Clear();
        // Closing asks first; choosing Save fails the same way, so one new snackbar appears and
        // the tab stays open and modified.
        editor.Find(".tab-close-btn").Click();
        _dialogs!.WaitForAssertion(() => _dialogs.FindAll("button").First(b => b.TextContent.Contains("Save")).Click());
        editor.WaitForAssertion(() => Assert.Single(snackbar.ShownSnackbars));
        // Drains the dispatcher so the close handling has finished before the tab is checked.
        await editor.InvokeAsync(() => { });
        Assert.NotNull(editor.Find(".modified-tab"));

        // With the directory gone the save succeeds and writes the empty text.
        Directory.Delete(Path.Combine(repo.LocalPath!, "README.md"));
        editor.FindAll("button").First(b => b.InnerHtml.Contains("M17 3H5c-1.11")).Click();
        editor.WaitForAssertion(() => Assert.Empty(editor.FindAll(".modified-tab")));
        Assert.Equal("", File.ReadAllText(Path.Combine(repo.LocalPath!, "README.md")));
    }

    [Fact]
    public async Task Each_tab_keeps_its_unsaved_text_and_save_all_writes_every_tab()
    {
        var (repo, editor) = await OpenEditorAsync();
        // Kept so each step can change what getValue returns.
        var value = JSInterop.Setup<string>("blazorMonaco.editor.getValue", _ => true);
        // The text the active editor is built with, which is the tab's kept text rather than what
        // is on disk.
        string Shown() => editor.FindComponent<StandaloneCodeEditor>().Instance.ConstructionOptions(null!).Value;
        foreach (var (file, text) in new[] { ("README.md", "# Edited\n"), ("App/Program.cs", "// edited\n") })
        {
            // Each file first shows its disk text, then an edit marks just its own tab.
            await Select(editor, repo.Id + (RelativePath)file);
            editor.WaitForAssertion(() => Assert.Equal(Files[file], Shown()));
            value.SetResult(text);
            await editor.InvokeAsync(() => editor.FindComponent<StandaloneCodeEditor>().Instance.OnDidChangeModelContent.InvokeAsync(new ModelContentChangedEvent()));
            editor.WaitForAssertion(() => Assert.Equal(1, editor.FindAll(".modified-tab").Count(t => t.TextContent == Path.GetFileName(file))));
        }

        // Back on README the editor shows its unsaved edit, not the file on disk.
        await Select(editor, repo.Id + (RelativePath)"README.md");
        editor.WaitForAssertion(() => Assert.Equal("# Edited\n", Shown()));
        // getValue now answers with README's text, yet Program.cs is saved as // edited, so
        // save-all writes the other tabs from their kept text.
        value.SetResult("# Edited\n");
        editor.FindAll("button").First(b => b.InnerHtml.Contains("M19 12v7H5v-7H3v7")).Click();

        editor.WaitForAssertion(() => Assert.Empty(editor.FindAll(".modified-tab")));
        Assert.Equal("# Edited\n", File.ReadAllText(Path.Combine(repo.LocalPath!, "README.md")));
        Assert.Equal("// edited\n", File.ReadAllText(Path.Combine(repo.LocalPath!, "App/Program.cs")));
    }

    [Fact]
    public async Task Closing_a_modified_tab_asks_and_a_file_changed_on_disk_reloads()
    {
        var (repo, editor) = await OpenEditorAsync();
        var path = repo.Id + (RelativePath)"README.md";
        await Select(editor, path);
        editor.WaitForState(() => editor.FindComponents<StandaloneCodeEditor>().Count == 1);

        // The outside write is picked up with no UI action; up to 10 seconds are allowed for
        // setValue to carry the new text.
        File.WriteAllText(Path.Combine(repo.LocalPath!, "README.md"), "# Changed elsewhere\n");
        editor.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations, i => i.Identifier == "blazorMonaco.editor.setValue" && i.Arguments.Contains("# Changed elsewhere\n")), TimeSpan.FromSeconds(10));

        editor.WaitForIdle();
        // Modifying after the reload makes closing ask about unsaved changes.
        await editor.InvokeAsync(() => editor.FindComponent<StandaloneCodeEditor>().Instance.OnDidChangeModelContent.InvokeAsync(new ModelContentChangedEvent()));
        editor.WaitForAssertion(() => Assert.NotNull(editor.Find(".modified-tab")));
        editor.Find(".tab-close-btn").Click();
        var dialogs = _dialogs!;
        dialogs.WaitForAssertion(() => Assert.Contains("unsaved changes", dialogs.Markup));
        // Discard closes the tab without writing, so the file keeps the outside text.
        dialogs.FindAll("button").First(b => b.TextContent.Contains("Discard")).Click();

        editor.WaitForAssertion(() => Assert.Contains("No files open", editor.Markup));
        Assert.Equal("# Changed elsewhere\n", File.ReadAllText(Path.Combine(repo.LocalPath!, "README.md")));
    }

    [Fact]
    public async Task Csharp_files_get_intellisense_from_their_project()
    {
        var (repo, editor) = await OpenEditorAsync();
        // Loose mode lets module calls the test did not set up return default values.
        var module = JSInterop.SetupModule("./_content/EvraNix.Ide.Blazor/js/csharp-intellisense.js");
        module.Mode = JSRuntimeMode.Loose;
        await Select(editor, repo.Id + (RelativePath)"App/Program.cs");
        editor.WaitForState(() => editor.FindComponents<StandaloneCodeEditor>().Count == 1);

        // Up to 30 seconds are allowed for the module's setup calls after the C# file opens.
        editor.WaitForAssertion(() => module.VerifyInvoke("enableSuggestDetails"), TimeSpan.FromSeconds(30));
        module.VerifyInvoke("registerCSharpProviders");

        // Cuts WriteLine to Wri and asks for completions right after it: the index of Wri plus its
        // three letters.
        var code = Files["App/Program.cs"].Replace("Console.WriteLine", "Console.Wri");
        var completions = await editor.InvokeAsync(() => editor.FindComponent<MonacoEditor>().Instance.GetCompletions(code, code.IndexOf("Wri") + 3));
        Assert.Contains(completions, c => c.Label == "WriteLine" && c.Kind == "Method");

        await editor.InvokeAsync(() => editor.FindComponent<MonacoEditor>().Instance.GoToLineAsync(6));
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "blazorMonaco.editor.revealLineInCenter" && i.Arguments.Contains(6));

        // Leaving and returning to the C# file calls enableSuggestDetails a second time but
        // registers the providers only once.
        await Select(editor, repo.Id + (RelativePath)"README.md");
        await Select(editor, repo.Id + (RelativePath)"App/Program.cs");
        editor.WaitForAssertion(() => module.VerifyInvoke("enableSuggestDetails", 2), TimeSpan.FromSeconds(10));
        module.VerifyInvoke("registerCSharpProviders", 1);
    }

    [Fact]
    public async Task Language_service_completes_hovers_helps_signatures_and_reports_errors()
    {
        var repo = await AddRepositoryAsync("demo", Files);
        var service = Get<ICSharpLanguageService>();
        var file = (AbsolutePath)Path.Combine(repo.LocalPath!, "App/Program.cs");
        // The fifth line of this string holds both an unfinished WriteLine call and a string
        // assigned to an int.
        const string code = "namespace App;\n\npublic class Program\n{\n    public static void Main() { Console.WriteLine(\"a\", ); int x = \"text\"; }\n}\n";

        // Offsets: the start of WriteLine for completion, two characters into Console for hover,
        // and just past the comma and space for signature help, which is the second argument.
        var completions = await service.GetCompletionsAsync(file, code, code.IndexOf("WriteLine"));
        var resolved = await service.ResolveCompletionAsync("WriteLine");
        var hover = await service.GetHoverAsync(file, code, code.IndexOf("Console") + 2);
        var signature = await service.GetSignatureHelpAsync(file, code, code.IndexOf(", )") + 2);
        var diagnostics = await service.GetDiagnosticsAsync(file, code);

        Assert.Contains(completions, c => c.Label == "WriteLine");
        Assert.Contains("Console.WriteLine", resolved!.Detail);
        Assert.Contains("class System.Console", hover!.Markdown);
        // ActiveParameter counts from zero, so 1 is the second argument; the two-parameter
        // overload starting with string format is among the signatures.
        Assert.Equal(1, signature!.ActiveParameter);
        Assert.Contains(signature.Signatures, s => s.Parameters.Count == 2 && s.Parameters[0] == "string format");
        // Exactly one CS0029 diagnostic; StartLine 5 shows lines counted from 1, since Main sits
        // on the string's fifth line.
        var error = Assert.Single(diagnostics, d => d.Code == "CS0029");
        Assert.Equal(("error", 5), (error.Severity, error.StartLine));
    }

    [Fact]
    public void Intellisense_script_hands_editor_calls_to_dotnet_and_sets_markers()
    {
        // The script builds a minimal monaco global whose register calls capture the providers,
        // and a dotNet object that logs each invokeMethodAsync call and answers completions and
        // hover.
        var test = Temp.Write("test.mjs", $$"""
            const providers = {}, markers = [];
            const model = { getValue: () => 'Console.', getOffsetAt: () => 8, getWordUntilPosition: () => ({ startColumn: 9, endColumn: 9 }) };
            const editor = { getContainerDomNode: () => ({ id: 'ed1', closest: () => null }), getModel: () => model, updateOptions: o => markers.push(o) };
            globalThis.monaco = {
                Range: class { constructor(...a) { this.a = a; } },
                editor: { getEditors: () => [editor], setModelMarkers: (m, owner, list) => markers.push({ owner, list }) },
                MarkerSeverity: { Error: 8, Warning: 4 },
                languages: {
                    CompletionItemKind: { Method: 0, Text: 18 },
                    registerCompletionItemProvider: (lang, p) => (providers.completion = p, { dispose: () => providers.disposed = true }),
                    registerHoverProvider: (lang, p) => (providers.hover = p, { dispose() {} }),
                    registerSignatureHelpProvider: (lang, p) => (providers.signature = p, { dispose() {} })
                }
            };
            const calls = [];
            const dotNet = { invokeMethodAsync: async (method, ...args) => {
                calls.push(method + ':' + args.join(','));
                return method === 'GetCompletions' ? [{ label: 'WriteLine', kind: 'Method', insertText: 'WriteLine', sortText: 'a', filterText: 'WriteLine' }]
                     : method === 'GetHover' ? { markdown: 'class Console' } : null;
            } };
            const js = await import({{NodeScript.Url("csharp-intellisense.js")}});
            const registered = js.registerCSharpProviders(dotNet);
            const completion = await providers.completion.provideCompletionItems(model, { lineNumber: 1 });
            const hover = await providers.hover.provideHover(model, { lineNumber: 1 });
            js.setDiagnostics('ed1', [{ message: 'bad', code: 'CS1', severity: 'error', startLine: 2, startColumn: 1, endLine: 2, endColumn: 4 }]);
            js.disposeProviders(registered);
            console.log(JSON.stringify({ calls, kind: completion.suggestions[0].kind, hover: hover.contents[0].value,
                marker: markers[0].list[0].severity + ':' + markers[0].list[0].startLineNumber, disposed: providers.disposed }));
            """);

        Assert.Equal("""{"calls":["GetCompletions:Console.,8","GetHover:Console.,8"],"kind":0,"hover":"class Console","marker":"8:2","disposed":true}""", NodeScript.Run(test));
    }
}
