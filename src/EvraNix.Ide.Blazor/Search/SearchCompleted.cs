/*
 * Carries one search hit as an event payload: its symbol, its package name and version, and an
 * optional source file and line.
 */
namespace EvraNix.Ide.Blazor.Search;

public class SearchCompleted
{
    public required long SymbolId { get; init; }
    public required string FullName { get; init; }
    public required string PackageName { get; init; }
    public required string PackageVersion { get; init; }
    public string? SourceFile { get; init; }
    public int? SourceLine { get; init; }
}
