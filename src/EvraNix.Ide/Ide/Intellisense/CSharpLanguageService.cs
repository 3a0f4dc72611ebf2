/*
 * Answers the editor's C# requests with Roslyn. Each call asks the project manager for a Document
 * holding the current editor text, reads completions, symbol info or diagnostics from it, and maps
 * them to DTOs. Completion works in two steps: GetCompletionsAsync remembers the last document and
 * list in one field, and ResolveCompletionAsync looks a label up in that list. Only labels from
 * the most recent completion request, for any file, can be resolved.
 */
using EvraNix.FileSystem;
using EvraNix.Ide.Intellisense.Dto;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace EvraNix.Ide.Intellisense;

public interface ICSharpLanguageService
{
    Task<CompletionResultDto[]> GetCompletionsAsync(AbsolutePath file, string code, int offset);
    Task<CompletionResolveDto?> ResolveCompletionAsync(string label);
    Task<HoverResultDto?> GetHoverAsync(AbsolutePath file, string code, int offset);
    Task<SignatureHelpDto?> GetSignatureHelpAsync(AbsolutePath file, string code, int offset);
    Task<DiagnosticDto[]> GetDiagnosticsAsync(AbsolutePath file, string code);
}

/// <summary>Completions, hover, signature help and diagnostics from Roslyn for the text in the editor.</summary>
public sealed class CSharpLanguageService(IRoslynProjectManager projects) : ICSharpLanguageService
{
    private (Document Document, CompletionList List)? _lastCompletion;

    public async Task<CompletionResultDto[]> GetCompletionsAsync(AbsolutePath file, string code, int offset)
    {
        var document = await projects.GetDocumentAsync(file, code);
        var service = CompletionService.GetService(document);
        if (service == null)
            return [];
        var list = await service.GetCompletionsAsync(document, offset);
        _lastCompletion = (document, list);
        // The label joins prefix, display text and suffix. ResolveCompletionAsync matches on the
        // same joined string, so both must build it the same way.
        return list.ItemsList
            .Select(i => new CompletionResultDto(i.DisplayTextPrefix + i.DisplayText + i.DisplayTextSuffix, KindName(i.Tags), i.DisplayText, i.SortText, i.FilterText))
            .ToArray();
    }

    public async Task<CompletionResolveDto?> ResolveCompletionAsync(string label)
    {
        if (_lastCompletion is not { } last)
            return null;
        var item = last.List.ItemsList.FirstOrDefault(i => i.DisplayTextPrefix + i.DisplayText + i.DisplayTextSuffix == label);
        if (item == null || CompletionService.GetService(last.Document) is not { } service)
            return null;
        var description = await service.GetDescriptionAsync(last.Document, item);
        return new CompletionResolveDto(description?.Text ?? string.Empty);
    }

    public async Task<HoverResultDto?> GetHoverAsync(AbsolutePath file, string code, int offset)
    {
        var document = await projects.GetDocumentAsync(file, code);
        var model = (await document.GetSemanticModelAsync())!;
        var token = (await document.GetSyntaxRootAsync())!.FindToken(offset);
        // Checks the token's parent and at most two ancestors. It takes the first node that binds
        // to a referenced symbol, a declared symbol or a type, so the innermost node that resolves
        // wins.
        var symbol = token.Parent?.AncestorsAndSelf().Take(3)
            .Select(n => model.GetSymbolInfo(n).Symbol ?? model.GetDeclaredSymbol(n) ?? model.GetTypeInfo(n).Type)
            .FirstOrDefault(s => s != null);
        if (symbol == null)
            return null;
        var summary = Summary(symbol);
        // Named types get their kind in front, such as "class" or "interface", followed by the
        // type's display string. Other symbols show only their display string.
        var display = symbol is INamedTypeSymbol type ? $"{type.TypeKind.ToString().ToLowerInvariant()} {type.ToDisplayString()}" : symbol.ToDisplayString();
        return new HoverResultDto($"```csharp\n{display}\n```" +
                                  (summary == null ? "" : "\n\n" + summary));
    }

    public async Task<SignatureHelpDto?> GetSignatureHelpAsync(AbsolutePath file, string code, int offset)
    {
        var document = await projects.GetDocumentAsync(file, code);
        var root = (await document.GetSyntaxRootAsync())!;
        // Starting one character back still finds a token in the argument list when the caret sits
        // right after "(" or ",". The innermost list is taken whose open paren is before the caret
        // and whose close paren is at or after it, or is missing while typing.
        var arguments = root.FindToken(Math.Max(0, offset - 1)).Parent?.AncestorsAndSelf().OfType<ArgumentListSyntax>()
            .FirstOrDefault(a => a.OpenParenToken.SpanStart < offset && (a.CloseParenToken.IsMissing || offset <= a.CloseParenToken.SpanStart));
        if (arguments?.Parent is not ExpressionSyntax call)
            return null;
        var model = (await document.GetSemanticModelAsync())!;
        // For a method call, the member group lists every overload. Other calls use the candidate
        // symbols plus the bound symbol, with nulls dropped and duplicates removed.
        var methods = (call is InvocationExpressionSyntax invocation
                ? model.GetMemberGroup(invocation.Expression)
                : model.GetSymbolInfo(call).CandidateSymbols.Add(model.GetSymbolInfo(call).Symbol!).Where(s => s != null))
            .OfType<IMethodSymbol>().Distinct<IMethodSymbol>(SymbolEqualityComparer.Default).ToList();
        // Object creation replaces that list with the created type's public instance constructors.
        if (call is ObjectCreationExpressionSyntax && model.GetTypeInfo(call).Type is INamedTypeSymbol created)
            methods = created.InstanceConstructors.Where(c => c.DeclaredAccessibility == Accessibility.Public).ToList();
        if (methods.Count == 0)
            return null;
        var resolved = model.GetSymbolInfo(call).Symbol;
        // The active parameter is the number of commas before the caret: in "M(a, b|" one comma
        // precedes it, giving index 1.
        var active = arguments.Arguments.GetSeparators().Count(s => s.SpanStart < offset);
        // The selected overload is the one the call binds to; if it binds to none, index 0 is
        // used.
        return new SignatureHelpDto(
            methods.Select(m => new SignatureDto(m.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat), Summary(m),
                m.Parameters.Select(p => p.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)).ToList())).ToList(),
            Math.Max(0, methods.FindIndex(m => SymbolEqualityComparer.Default.Equals(m, resolved))), active);
    }

    public async Task<DiagnosticDto[]> GetDiagnosticsAsync(AbsolutePath file, string code)
    {
        var document = await projects.GetDocumentAsync(file, code);
        var model = (await document.GetSemanticModelAsync())!;
        return model.GetDiagnostics()
            .Where(d => d.Severity >= DiagnosticSeverity.Warning)
            .Select(d =>
            {
                var span = d.Location.GetLineSpan();
                return new DiagnosticDto(d.GetMessage(), d.Id, d.Severity == DiagnosticSeverity.Error ? "error" : "warning",
                    span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1, span.EndLinePosition.Line + 1, span.EndLinePosition.Character + 1);
            })
            .ToArray();
    }

    private static string? Summary(ISymbol symbol)
    {
        var xml = symbol.GetDocumentationCommentXml();
        if (string.IsNullOrWhiteSpace(xml))
            return null;
        var start = xml.IndexOf("<summary>", StringComparison.Ordinal);
        var end = xml.IndexOf("</summary>", StringComparison.Ordinal);
        // Takes the text between the first "<summary>" and "</summary>"; 9 is the length of
        // "<summary>". If either tag is missing or the closing tag comes first, there is no
        // summary.
        return start < 0 || end < start ? null : EvraNix.CSharp.Services.SourceTypeReader.CleanDoc(xml[(start + 9)..end]);
    }

    /// <summary>The monaco.languages.CompletionItemKind member for Roslyn's completion tags.</summary>
    private static string KindName(IReadOnlyList<string> tags) => tags.FirstOrDefault() switch
    {
        "Class" or "Record" => "Class",
        "Structure" or "RecordStruct" => "Struct",
        "Interface" => "Interface",
        "Enum" => "Enum",
        "EnumMember" => "EnumMember",
        "Delegate" => "Function",
        "Method" or "ExtensionMethod" => "Method",
        "Property" => "Property",
        "Field" => "Field",
        "Event" => "Event",
        "Constant" => "Constant",
        "Local" or "Parameter" or "RangeVariable" => "Variable",
        "Namespace" => "Module",
        "TypeParameter" => "TypeParameter",
        "Keyword" => "Keyword",
        "Operator" => "Operator",
        "Snippet" => "Snippet",
        _ => "Text"
    };
}
