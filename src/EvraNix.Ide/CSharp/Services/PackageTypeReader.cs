/*
 * Finds a package's folder in the NuGet global packages folder, picks one framework folder under
 * its lib folder, and reads every DLL there through System.Reflection.Metadata, without loading
 * the assemblies. Each visible type becomes an IndexedType whose IndexedMember list holds its
 * public constructors, methods, operators, properties, events and fields. Summaries come from the
 * XML file beside each DLL, keyed by documentation ID, with text cleaned by
 * SourceTypeReader.CleanDoc. Read returns null when the package folder is absent, and an empty
 * list when there is no lib folder or it has no subfolder.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;

namespace EvraNix.CSharp.Services;

/// <summary>Reads the public types of a NuGet package from the global packages folder (lib assemblies and their XML docs).</summary>
public static class PackageTypeReader
{
    /// <summary>
    /// The NUGET_PACKAGES environment variable wins when set; otherwise the folder is
    /// .nuget/packages under the user profile. The value is read again on each access.
    /// </summary>
    public static string GlobalPackagesFolder =>
        Environment.GetEnvironmentVariable("NUGET_PACKAGES")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");

    /// <summary>The public types of the package, or null when the package is not in the global packages folder.</summary>
    public static List<IndexedType>? Read(string packageName, string version)
    {
        // The global packages folder stores package ids and versions in lowercase, so both are
        // lowered before the lookup.
        var folder = Path.Combine(GlobalPackagesFolder, packageName.ToLowerInvariant(), version.ToLowerInvariant());
        if (!Directory.Exists(folder))
            return null;
        var lib = Path.Combine(folder, "lib");
        // Only the highest-ranked framework folder is read. OrderByDescending is stable, so among
        // equal ranks the folder that GetDirectories returned first wins.
        var framework = Directory.Exists(lib)
            ? Directory.GetDirectories(lib).OrderByDescending(FrameworkRank).FirstOrDefault()
            : null;
        // GetFiles looks only at the folder itself, not its subfolders.
        return framework == null ? [] : Directory.GetFiles(framework, "*.dll").SelectMany(ReadAssembly).ToList();
    }

    // net10.0 before net8.0 before netstandard2.1 before anything else.
    private static double FrameworkRank(string folder)
    {
        var name = Path.GetFileName(folder);
        // This is tested before the plain "net" case because "netstandard" also starts with "net".
        // For example, "netstandard2.1" ranks 102.1.
        if (name.StartsWith("netstandard") && double.TryParse(name["netstandard".Length..], System.Globalization.CultureInfo.InvariantCulture, out var standard))
            return 100 + standard;
        // For example, "net8.0-windows" is split at '-' to give 8.0, so it ranks 1008, and
        // "net10.0" ranks 1010. "net472" fails both the dot test and the below-100 test, so it
        // falls to 0.
        if (name.StartsWith("net") && double.TryParse(name[3..].Split('-')[0], System.Globalization.CultureInfo.InvariantCulture, out var net) && net < 100 && name.Contains('.'))
            return 1000 + net;
        // This covers names such as net472, net45 and netcoreapp3.1, which all tie at 0.
        return 0;
    }

    public static IEnumerable<IndexedType> ReadAssembly(string dll)
    {
        var docs = ReadDocs(Path.ChangeExtension(dll, ".xml"));
        using var pe = new PEReader(File.OpenRead(dll));
        // Returns an empty list for a PE file without .NET metadata, such as a native DLL.
        if (!pe.HasMetadata)
            return [];
        var md = pe.GetMetadataReader();
        var types = new List<IndexedType>();
        foreach (var handle in md.TypeDefinitions)
        {
            var type = md.GetTypeDefinition(handle);
            if (!IsVisible(md, type))
                continue;
            // docName keeps the arity marks, as in "Ns.Outer.Map`2", for documentation lookups.
            // The regex turns that into "Ns.Outer.Map" for display.
            var docName = DocName(md, type);
            var fullName = System.Text.RegularExpressions.Regex.Replace(docName, @"`\d+", "");
            var simpleName = StripArity(md.GetString(type.Name));
            // Names containing '<' are the kind compilers generate; those types are left out.
            if (simpleName.Contains('<'))
                continue;
            var kind = KindOf(md, type);
            var members = new List<IndexedMember>();
            foreach (var m in type.GetMethods().Select(md.GetMethodDefinition))
            {
                var name = md.GetString(m.Name);
                // Keeps only public methods. Special-name methods such as property and event
                // accessors are dropped, except constructors and "op_" operators.
                if ((m.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public
                    || (m.Attributes & MethodAttributes.SpecialName) != 0 && name != ".ctor" && !name.StartsWith("op_"))
                    continue;
                // SequenceNumber 0 is the return-value row, so only real parameters remain. Only
                // their names are kept, as in "Add(key, value)".
                var parameters = string.Join(", ", m.GetParameters().Select(p => md.GetParameter(p)).Where(p => p.SequenceNumber > 0).Select(p => md.GetString(p.Name)));
                var (memberName, memberKind) = name == ".ctor" ? (simpleName, "constructor") : name.StartsWith("op_") ? (name, "operator") : (name, "method");
                // There is no parameter list on this key, so it matches the shortened keys from
                // ReadDocs. For example, "M:Ns.Map`2.#ctor" gives every constructor overload the
                // same summary.
                var prefix = $"M:{docName}.{(name == ".ctor" ? "#ctor" : name)}";
                members.Add(new IndexedMember(memberName, memberKind, $"{memberName}({parameters})", Doc(docs, prefix), null, null));
            }
            foreach (var p in type.GetProperties().Select(md.GetPropertyDefinition))
            {
                var accessors = p.GetAccessors();
                // A property counts when its getter is public. A property with no getter is judged
                // by its setter instead.
                var getter = accessors.Getter.IsNil ? accessors.Setter : accessors.Getter;
                if (getter.IsNil || (md.GetMethodDefinition(getter).Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public)
                    continue;
                var name = md.GetString(p.Name);
                members.Add(new IndexedMember(name, "property", name, Doc(docs, $"P:{docName}.{name}"), null, null));
            }
            foreach (var e in type.GetEvents().Select(md.GetEventDefinition))
            {
                var adder = e.GetAccessors().Adder;
                if (adder.IsNil || (md.GetMethodDefinition(adder).Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public)
                    continue;
                var name = md.GetString(e.Name);
                members.Add(new IndexedMember(name, "event", name, Doc(docs, $"E:{docName}.{name}"), null, null));
            }
            foreach (var f in type.GetFields().Select(md.GetFieldDefinition))
            {
                var name = md.GetString(f.Name);
                // "value__" is the instance field that holds an enum's value. The enum's named
                // values are public literal fields, so they come out as "constant".
                if ((f.Attributes & FieldAttributes.FieldAccessMask) != FieldAttributes.Public || name == "value__")
                    continue;
                members.Add(new IndexedMember(name, (f.Attributes & FieldAttributes.Literal) != 0 ? "constant" : "field", name,
                    Doc(docs, $"F:{docName}.{name}"), null, null));
            }
            types.Add(new IndexedType(fullName, simpleName, kind, $"{kind} {fullName}", Doc(docs, "T:" + docName), null, null, members));
        }
        return types;
    }

    /// <summary>
    /// A nested type counts as visible only if it is NestedPublic and every declaring type, checked
    /// by recursion, is visible too.
    /// </summary>
    private static bool IsVisible(MetadataReader md, TypeDefinition type)
    {
        var visibility = type.Attributes & TypeAttributes.VisibilityMask;
        if (visibility == TypeAttributes.Public)
            return true;
        return visibility == TypeAttributes.NestedPublic && IsVisible(md, md.GetTypeDefinition(type.GetDeclaringType()));
    }

    /// <summary>The type's name as XML docs spell it: Namespace.Outer.Inner`1.</summary>
    private static string DocName(MetadataReader md, TypeDefinition type)
    {
        // Nested types have no namespace of their own in metadata, so the path comes from the
        // outermost declaring type, joined with '.'. An empty namespace adds no leading dot.
        var declaring = type.GetDeclaringType();
        return declaring.IsNil
            ? (type.Namespace.IsNil || md.GetString(type.Namespace).Length == 0 ? "" : md.GetString(type.Namespace) + ".") + md.GetString(type.Name)
            : DocName(md, md.GetTypeDefinition(declaring)) + "." + md.GetString(type.Name);
    }

    private static string StripArity(string name) => name.Split('`')[0];

    private static string KindOf(MetadataReader md, TypeDefinition type)
    {
        if ((type.Attributes & TypeAttributes.Interface) != 0)
            return "interface";
        // A base that is a TypeSpecification, such as a generic instantiation, yields "" and so
        // counts as "class". Only the three exact base names below pick another kind.
        var baseName = type.BaseType.Kind switch
        {
            HandleKind.TypeReference => Name(md.GetTypeReference((TypeReferenceHandle)type.BaseType)),
            HandleKind.TypeDefinition => md.GetString(md.GetTypeDefinition((TypeDefinitionHandle)type.BaseType).Namespace) + "." +
                                         md.GetString(md.GetTypeDefinition((TypeDefinitionHandle)type.BaseType).Name),
            _ => ""
        };
        return baseName switch
        {
            "System.Enum" => "enum",
            "System.ValueType" => "struct",
            "System.MulticastDelegate" => "delegate",
            _ => "class"
        };

        string Name(TypeReference r) => md.GetString(r.Namespace) + "." + md.GetString(r.Name);
    }

    private static Dictionary<string, string> ReadDocs(string xmlPath)
    {
        var docs = new Dictionary<string, string>();
        if (!File.Exists(xmlPath))
            return docs;
        try
        {
            foreach (var member in XDocument.Load(xmlPath).Descendants("member"))
            {
                var summary = member.Element("summary");
                // A summary that cleans down to nothing gives null from CleanDoc, and the member
                // is then left out.
                if (member.Attribute("name")?.Value is { } name && summary != null && SourceTypeReader.CleanDoc(string.Concat(summary.Nodes())) is { } text)
                {
                    docs.TryAdd(name, text);
                    // For example, "M:Ns.T.Run(System.Int32)" also gets the key "M:Ns.T.Run", and
                    // "M:Ns.T.Run``1(``0)" gets that same key too.
                    docs.TryAdd(name.Split('(')[0].Split("``")[0], text); // overloads: the first one's summary
                }
            }
        }
        catch (System.Xml.XmlException)
        {
            // A package's broken doc file leaves its types without summaries.
        }
        // When the XML cannot be parsed, the XmlException is caught and the dictionary is returned
        // empty.
        return docs;
    }

    private static string? Doc(Dictionary<string, string> docs, string name) => docs.GetValueOrDefault(name);
}
