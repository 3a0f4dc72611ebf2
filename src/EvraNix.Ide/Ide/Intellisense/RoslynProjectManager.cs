/*
 * Keeps one Roslyn AdhocWorkspace with the C# projects found next to opened files, so editor
 * features can work on a document that holds the editor's current text. GetDocumentAsync finds the
 * nearest .csproj and has LoadAsync add that project once, under a semaphore. It then either puts
 * the given text into the existing document or adds a new document, and returns the result. That
 * document lives in a derived solution that is not applied to the workspace, so every call starts
 * again from the text read at load time.
 */
using System.Xml.Linq;
using EvraNix.FileSystem;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Text;

namespace EvraNix.Ide.Intellisense;

public interface IRoslynProjectManager
{
    bool IsLoaded { get; }

    /// <summary>Loads the project nearest to the file (a .csproj itself, or the nearest one up its folders).</summary>
    Task LoadSolutionOrProjectAsync(AbsolutePath path);

    /// <summary>The document of that file holding the given text, its project loaded first when needed.</summary>
    Task<Document> GetDocumentAsync(AbsolutePath file, string text);
}

/// <summary>
/// Holds the C# projects the editor opened in one Roslyn workspace: each project's .cs files
/// (bin/obj skipped) compiled against the framework's own assemblies.
/// </summary>
public sealed class RoslynProjectManager : IRoslynProjectManager
{
    /// <summary>
    /// Namespaces written as global usings into a generated document when the .csproj turns
    /// ImplicitUsings on (see LoadAsync).
    /// </summary>
    private static readonly string[] ImplicitUsings =
        ["System", "System.Collections.Generic", "System.IO", "System.Linq", "System.Net.Http", "System.Threading", "System.Threading.Tasks"];

    /// <summary>
    /// Built once, on first use, from the runtime's trusted platform assembly list, keeping only
    /// System.*, netstandard, mscorlib, Microsoft.CSharp and Microsoft.Win32.Primitives. Every
    /// project gets this same list, and no reference in the .csproj is read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MetadataReference>> FrameworkReferences = new(() =>
        ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Where(p => Path.GetFileName(p) is var n && (n.StartsWith("System.") || n is "System.dll" or "netstandard.dll" or "mscorlib.dll" or "Microsoft.CSharp.dll" or "Microsoft.Win32.Primitives.dll"))
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
            .ToList());

    private readonly AdhocWorkspace _workspace = new(MefHostServices.DefaultHost);
    /// <summary>
    /// Keyed by the .csproj path, compared ordinally and case-sensitively, so two spellings of one
    /// path would load the project twice.
    /// </summary>
    private readonly Dictionary<string, ProjectId> _projects = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets only one LoadAsync run at a time, so two requests for a project that is not yet loaded
    /// cannot both add it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool IsLoaded => _projects.Count > 0;

    public async Task LoadSolutionOrProjectAsync(AbsolutePath path) => await LoadAsync(NearestProject(path));

    public async Task<Document> GetDocumentAsync(AbsolutePath file, string text)
    {
        var projectId = await LoadAsync(NearestProject(file));
        var solution = _workspace.CurrentSolution;
        // A file can lie under the folders of several loaded projects, so only its document in the
        // nearest project is used. A file that was not on disk at load time gets a new document,
        // added only in the derived solution.
        var documentId = solution.GetDocumentIdsWithFilePath(file).FirstOrDefault(d => d.ProjectId == projectId);
        return documentId != null
            ? solution.GetDocument(documentId)!.WithText(SourceText.From(text))
            : solution.GetProject(projectId)!.AddDocument(Path.GetFileName(file), SourceText.From(text), filePath: file);
    }

    /// <summary>
    /// Wraps text read at load time with a fresh version stamp, so later changes on disk are not
    /// seen.
    /// </summary>
    private static TextLoader Loader(string text) => TextLoader.From(TextAndVersion.Create(SourceText.From(text), VersionStamp.Create()));

    /// <summary>
    /// Throws FileNotFoundException when no .csproj lies above the path; both public methods pass
    /// it on.
    /// </summary>
    private static string NearestProject(string path) =>
        EvraNix.CSharp.Services.CSharpIndexingService.NearestProject(path) ?? throw new FileNotFoundException($"No .csproj found above {path}");

    private async Task<ProjectId> LoadAsync(string csproj)
    {
        await _gate.WaitAsync();
        try
        {
            if (_projects.TryGetValue(csproj, out var loaded))
                return loaded;
            var dir = Path.GetDirectoryName(csproj)!;
            var xml = XDocument.Load(csproj);
            var id = ProjectId.CreateNewId();
            // Takes every .cs file below the project folder, including nested project folders. Any
            // path segment named bin or obj drops the file, e.g. obj/Debug/A.cs goes but
            // src/Robin.cs stays.
            var documents = Directory.EnumerateFiles(dir, "*.cs", SearchOption.AllDirectories)
                .Where(f => !Path.GetRelativePath(dir, f).Split(Path.DirectorySeparatorChar).Any(p => p is "bin" or "obj"))
                .Select(f => DocumentInfo.Create(DocumentId.CreateNewId(id), Path.GetFileName(f),
                    loader: Loader(File.ReadAllText(f)), filePath: f))
                .ToList();
            // Any element named ImplicitUsings counts if its trimmed value is "enable" or "true".
            // The generated document has no file path.
            if (xml.Descendants().Any(e => e.Name.LocalName == "ImplicitUsings" && e.Value.Trim() is "enable" or "true"))
                documents.Add(DocumentInfo.Create(DocumentId.CreateNewId(id), "ImplicitUsings.g.cs",
                    loader: Loader(string.Concat(ImplicitUsings.Select(u => $"global using global::{u};\n")))));
            // Only "enable" turns nullable on; any other value, such as "warnings", gives Disable.
            var nullable = xml.Descendants().Any(e => e.Name.LocalName == "Nullable" && e.Value.Trim() == "enable");
            _workspace.AddProject(ProjectInfo.Create(id, VersionStamp.Create(), Path.GetFileNameWithoutExtension(csproj),
                Path.GetFileNameWithoutExtension(csproj), LanguageNames.CSharp, filePath: csproj, documents: documents,
                compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                    nullableContextOptions: nullable ? NullableContextOptions.Enable : NullableContextOptions.Disable),
                parseOptions: new CSharpParseOptions(LanguageVersion.Preview),
                metadataReferences: FrameworkReferences.Value));
            // Cached only after AddProject succeeds, so a .csproj that fails to parse is tried
            // again on the next call, and finally still releases the gate.
            _projects[csproj] = id;
            return id;
        }
        finally
        {
            _gate.Release();
        }
    }
}
