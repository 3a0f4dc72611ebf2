/*
 * Turns index lookups into search results and markdown help pages. Searches trim the query and map
 * database rows to flat result records. Help lookup resolves a name to one type, loads its members
 * and formats a page listing the type's header, signature, documentation and source, then each
 * member under its own heading, grouped by kind.
 */
using System.Text;
using static EvraNix.CSharp.Services.SymbolIndexDb;

namespace EvraNix.CSharp.Services;

/// <summary>Searches the index and formats help pages as markdown.</summary>
public sealed class SymbolHelpService(SymbolIndexDb db)
{
    public sealed record SearchResult(long SymbolId, string SimpleName, string FullName, string Kind, string? Documentation,
        string PackageName, string PackageVersion, string? SourceFile, int? SourceLine);

    public sealed record MemberSearchResult(long SymbolId, string MemberName, string MemberKind, string Signature, string? Summary, string OwnerFullName);

    /// <summary>
    /// Member groups appear in this order; kinds not listed go after all of them.
    /// </summary>
    private static readonly string[] MemberKindOrder = ["constructor", "property", "method", "event", "field", "constant", "operator"];

    /// <summary>
    /// Results keep the database's ranking: exact name, then prefix, then substring.
    /// </summary>
    public List<SearchResult> SearchSymbols(string query, bool requireSourceFile = false, string? packageName = null) =>
        db.SearchSymbols(query.Trim(), requireSourceFile, packageName)
            .Select(s => new SearchResult(s.Id, s.SimpleName, s.FullName, s.Kind, s.Documentation, s.PackageName, s.PackageVersion, s.SourceFile, s.SourceLine))
            .ToList();

    public List<MemberSearchResult> SearchMembersByName(string query) =>
        db.SearchMembers(query.Trim())
            .Select(m => new MemberSearchResult(m.Member.SymbolId, m.Member.Name, m.Member.Kind, m.Member.Signature, m.Member.Summary, m.OwnerFullName))
            .ToList();

    /// <summary>Help for a type named by its full name, else by its simple name; null when the index has neither.</summary>
    public string? GetSymbolHelp(string name)
    {
        // Tries the exact full name first, preferring own and newest packages. Otherwise it
        // searches the last dotted segment and takes the first hit with exactly that simple name.
        // Example: "Foo.Bar.Widget" not indexed under that full name finds a type named "Widget"
        // in any namespace.
        var symbol = db.LookupByFullName(name).FirstOrDefault()
            ?? db.SearchSymbols(name.Split('.')[^1], false, null).FirstOrDefault(s => s.SimpleName.Equals(name.Split('.')[^1], StringComparison.OrdinalIgnoreCase));
        return symbol == null ? null : FormatFullHelp(symbol, db.GetMembers(symbol.Id));
    }

    public string? GetSymbolHelpById(long symbolId) =>
        db.GetSymbolById(symbolId) is { } symbol ? FormatFullHelp(symbol, db.GetMembers(symbolId)) : null;

    /// <summary>
    /// The type's help page: kind, package, signature, summary and source, then one heading per member whose
    /// generated id is (name + "-" + kind) in lower case, which is where the help page scrolls to.
    /// </summary>
    public string FormatFullHelp(SymbolRow symbol, IReadOnlyList<MemberRow> members)
    {
        var md = new StringBuilder();
        md.AppendLine($"*{symbol.Kind}* in **{symbol.PackageName}** {symbol.PackageVersion}").AppendLine();
        if (symbol.Signature != null)
            md.AppendLine("```csharp").AppendLine(symbol.Signature).AppendLine("```").AppendLine();
        if (symbol.Documentation != null)
            md.AppendLine(symbol.Documentation).AppendLine();
        if (symbol.SourceFile != null)
            md.AppendLine($"Source: `{symbol.SourceFile}`{(symbol.SourceLine is { } line ? $" line {line}" : "")}").AppendLine();
        // Example: kinds method, property and "indexer" come out as property, method, indexer.
        // Members inside a group keep the given order, which GetMembers sorts by row id.
        foreach (var group in members.GroupBy(m => m.Kind).OrderBy(g => Array.IndexOf(MemberKindOrder, g.Key) is var i and >= 0 ? i : MemberKindOrder.Length))
        {
            foreach (var member in group)
            {
                // Example heading: "### Add method".
                md.AppendLine($"### {member.Name} {member.Kind}").AppendLine();
                md.AppendLine("```csharp").AppendLine(member.Signature).AppendLine("```").AppendLine();
                if (member.Summary != null)
                    md.AppendLine(member.Summary).AppendLine();
            }
        }
        return md.ToString();
    }
}
