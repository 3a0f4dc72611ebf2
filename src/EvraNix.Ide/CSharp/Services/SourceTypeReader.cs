/*
 * Parses one C# source text into a Roslyn syntax tree, without any semantic model. It turns every
 * type and delegate declaration in that tree, nested ones included, that is not private by its own
 * modifiers into an IndexedType. Each IndexedType carries a dotted full name, kind, signature,
 * summary, file and 1-based line, plus its non-private members. Signatures are rebuilt from the
 * declaration's own syntax text through Join, so they read as they were written. CleanDoc turns
 * summary XML into plain text, both for Summary here and for PackageTypeReader's XML files.
 */
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace EvraNix.CSharp.Services;

/// <summary>Reads the types and members declared in C# source with Roslyn syntax (no compilation).</summary>
public static partial class SourceTypeReader
{
    public static List<IndexedType> Read(string sourceFile, string text)
    {
        // Parsing does not fail on broken code; Roslyn still returns a tree with error nodes. The
        // path only labels locations.
        var root = CSharpSyntaxTree.ParseText(text, path: sourceFile).GetCompilationUnitRoot();
        var types = new List<IndexedType>();
        // DescendantNodes reaches nested types, so each one is listed as its own entry.
        foreach (var declaration in root.DescendantNodes().OfType<MemberDeclarationSyntax>())
        {
            if (declaration is not (BaseTypeDeclarationSyntax or DelegateDeclarationSyntax) || IsPrivate(declaration))
                continue;
            var name = declaration switch
            {
                BaseTypeDeclarationSyntax t => t.Identifier.Text,
                DelegateDeclarationSyntax d => d.Identifier.Text,
                _ => throw new InvalidOperationException()
            };
            // Roslyn line numbers are 0-based; adding 1 gives editor lines.
            var line = declaration.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            types.Add(new IndexedType(FullName(declaration, name), name, Kind(declaration), TypeSignature(declaration, name),
                Summary(declaration), sourceFile, line, Members(declaration, name, sourceFile)));
        }
        return types;
    }

    /// <summary>
    /// A record written without a class or struct keyword has no StructKeyword, so it reports
    /// "record class".
    /// </summary>
    public static string Kind(MemberDeclarationSyntax declaration) => declaration switch
    {
        RecordDeclarationSyntax r => r.ClassOrStructKeyword.IsKind(SyntaxKind.StructKeyword) ? "record struct" : "record class",
        ClassDeclarationSyntax => "class",
        StructDeclarationSyntax => "struct",
        InterfaceDeclarationSyntax => "interface",
        EnumDeclarationSyntax => "enum",
        _ => "delegate"
    };

    /// <summary>
    /// Ancestors runs from the innermost outward, so the parts are gathered inside-out and then
    /// reversed. For example, Inner in class Outer in namespace Lib gives [Inner, Outer, Lib],
    /// which becomes "Lib.Outer.Inner". A dotted namespace name stays one part.
    /// </summary>
    private static string FullName(SyntaxNode declaration, string name)
    {
        var parts = new List<string> { name };
        foreach (var ancestor in declaration.Ancestors())
        {
            if (ancestor is BaseTypeDeclarationSyntax type)
                parts.Add(type.Identifier.Text);
            else if (ancestor is BaseNamespaceDeclarationSyntax ns)
                parts.Add(ns.Name.ToString());
        }
        parts.Reverse();
        return string.Join('.', parts);
    }

    /// <summary>
    /// For example, "public record Point(int X, int Y) : Shape" becomes "public record class
    /// Point(int X, int Y) : Shape". The empty pieces are dropped by Join.
    /// </summary>
    private static string TypeSignature(MemberDeclarationSyntax declaration, string name) => declaration switch
    {
        TypeDeclarationSyntax t => Join(t.Modifiers.ToString(), Kind(t), name + t.TypeParameterList + t.ParameterList, t.BaseList?.ToString()),
        EnumDeclarationSyntax e => Join(e.Modifiers.ToString(), "enum", name, e.BaseList?.ToString()),
        DelegateDeclarationSyntax d => Join(d.Modifiers.ToString(), "delegate", d.ReturnType.ToString(), name + d.TypeParameterList + d.ParameterList),
        _ => name
    };

    private static List<IndexedMember> Members(MemberDeclarationSyntax declaration, string typeName, string sourceFile)
    {
        var members = new List<IndexedMember>();
        // Summary is read from the documented declaration, not from the node. For field and event
        // variables, the doc comment sits on the whole declaration.
        void Add(SyntaxNode node, string name, string kind, string signature, MemberDeclarationSyntax documented) =>
            members.Add(new IndexedMember(name, kind, signature, Summary(documented), sourceFile, node.GetLocation().GetLineSpan().StartLinePosition.Line + 1));

        // Positional record parameters are listed as properties with no summary. For example,
        // "record struct P(int X)" gives "int X { get; set; }", while a readonly record struct or
        // a record class gives "init".
        if (declaration is RecordDeclarationSyntax { ParameterList: { } positional } record)
            foreach (var p in positional.Parameters)
                members.Add(new IndexedMember(p.Identifier.Text, "property", $"{p.Type} {p.Identifier} {{ get; {(record.ClassOrStructKeyword.IsKind(SyntaxKind.StructKeyword) && !record.Modifiers.Any(SyntaxKind.ReadOnlyKeyword) ? "set" : "init")}; }}", null, sourceFile,
                    p.GetLocation().GetLineSpan().StartLinePosition.Line + 1));
        // ToString keeps any initializer, so an enum value shows as, for example, "Red = 1".
        if (declaration is EnumDeclarationSyntax enumeration)
            foreach (var value in enumeration.Members)
                Add(value, value.Identifier.Text, "constant", value.ToString(), value);
        // Enums and delegates have no member list beyond this point, so they return here.
        if (declaration is not TypeDeclarationSyntax type)
            return members;

        // Nested type declarations match no case below, so they add no member; Read lists them on
        // their own.
        foreach (var member in type.Members.Where(m => !IsPrivate(m)))
        {
            var modifiers = member.Modifiers.ToString();
            switch (member)
            {
                case MethodDeclarationSyntax m:
                    Add(m, m.Identifier.Text, "method", Join(modifiers, m.ReturnType.ToString(), m.Identifier.Text + m.TypeParameterList + m.ParameterList), m);
                    break;
                case PropertyDeclarationSyntax p:
                    Add(p, p.Identifier.Text, "property", Join(modifiers, p.Type.ToString(), p.Identifier.Text, Accessors(p.AccessorList)), p);
                    break;
                case IndexerDeclarationSyntax i:
                    // Every indexer gets the same name, "this[]", and is told apart only by its
                    // signature.
                    Add(i, "this[]", "property", Join(modifiers, i.Type.ToString(), "this" + i.ParameterList, Accessors(i.AccessorList)), i);
                    break;
                case ConstructorDeclarationSyntax c:
                    // The member is named after the type, while the signature uses the
                    // constructor's own identifier.
                    Add(c, typeName, "constructor", Join(modifiers, c.Identifier.Text + c.ParameterList), c);
                    break;
                case EventDeclarationSyntax e:
                    Add(e, e.Identifier.Text, "event", Join(modifiers, "event", e.Type.ToString(), e.Identifier.Text), e);
                    break;
                case EventFieldDeclarationSyntax e:
                    // "public event EventHandler A, B;" yields two entries that share the
                    // declaration's modifiers and summary.
                    foreach (var v in e.Declaration.Variables)
                        Add(v, v.Identifier.Text, "event", Join(modifiers, "event", e.Declaration.Type.ToString(), v.Identifier.Text), e);
                    break;
                case FieldDeclarationSyntax f:
                    // v.ToString() keeps the initializer, so a constant shows as, for example,
                    // "Max = 10".
                    var kind = f.Modifiers.Any(SyntaxKind.ConstKeyword) ? "constant" : "field";
                    foreach (var v in f.Declaration.Variables)
                        Add(v, v.Identifier.Text, kind, Join(modifiers, f.Declaration.Type.ToString(), v.ToString()), f);
                    break;
                case OperatorDeclarationSyntax o:
                    Add(o, "operator " + o.OperatorToken.Text, "operator", Join(modifiers, o.ReturnType.ToString(), "operator " + o.OperatorToken.Text + o.ParameterList), o);
                    break;
                case ConversionOperatorDeclarationSyntax o:
                    // For example, this gives the name "implicit operator int".
                    Add(o, $"{o.ImplicitOrExplicitKeyword.Text} operator {o.Type}", "operator",
                        Join(modifiers, o.ImplicitOrExplicitKeyword.Text, "operator", o.Type + o.ParameterList.ToString()), o);
                    break;
            }
        }
        return members;
    }

    // A member of a class, struct or record with no access modifier is private too.
    private static bool IsPrivate(MemberDeclarationSyntax member) => member.Modifiers.Any(SyntaxKind.PrivateKeyword)
        || member.Parent is TypeDeclarationSyntax and not InterfaceDeclarationSyntax
            && !member.Modifiers.Any(m => m.IsKind(SyntaxKind.PublicKeyword) || m.IsKind(SyntaxKind.ProtectedKeyword) || m.IsKind(SyntaxKind.InternalKeyword));

    /// <summary>
    /// For example, "{ get; private set; }" comes out as written. An accessor with no modifiers
    /// starts with a space, which TrimStart removes. Expression-bodied members have no accessor
    /// list; they give null, which Join drops.
    /// </summary>
    private static string? Accessors(AccessorListSyntax? accessors) =>
        accessors == null ? null : "{ " + string.Concat(accessors.Accessors.Select(a => $"{a.Modifiers.ToString()} {a.Keyword.Text}; ".TrimStart())) + "}";

    /// <summary>
    /// Null and whitespace parts are dropped; the rest are trimmed and joined with single spaces.
    /// </summary>
    private static string Join(params string?[] parts) => string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    /// <summary>The text of the XML-doc &lt;summary&gt;, with cref references kept as names.</summary>
    public static string? Summary(SyntaxNode node)
    {
        // Only the first documentation comment in the leading trivia is read. Its "///" markers
        // are part of the content text, so they are blanked before cleaning.
        var doc = node.GetLeadingTrivia().Select(t => t.GetStructure()).OfType<DocumentationCommentTriviaSyntax>().FirstOrDefault();
        var summary = doc?.Content.OfType<XmlElementSyntax>().FirstOrDefault(e => e.StartTag.Name.ToString() == "summary");
        return summary == null ? null : CleanDoc(summary.Content.ToFullString().Replace("///", " "));
    }

    public static string? CleanDoc(string xml)
    {
        // For example, <see cref="T:System.String"/> becomes "System.String" and <paramref
        // name="x"/> becomes "x". Only self-closing references match.
        var text = CrefReference().Replace(xml, "$1");
        // Other tags are removed while their inner text stays, so "<c>null</c>" becomes "null".
        // Whitespace runs, line breaks included, collapse to one space.
        text = Whitespace().Replace(Tag().Replace(text, ""), " ").Trim();
        // Decoding comes after tag removal, so an escaped "&lt;T&gt;" ends as "<T>" rather than
        // being stripped as a tag.
        return text.Length == 0 ? null : System.Net.WebUtility.HtmlDecode(text);
    }

    [GeneratedRegex("""<(?:see|seealso|paramref|typeparamref)\s+(?:cref|name|langword)="(?:\w:)?([^"]+)"\s*/>""")]
    private static partial Regex CrefReference();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
