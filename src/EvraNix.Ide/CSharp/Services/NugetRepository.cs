/*
 * Answers package questions from the index. NugetRepository tells whether a package is produced by
 * an indexed project and which of its versions were indexed, newest first. NugetUpdateService
 * rewrites one PackageReference version in each chosen project file and mirrors the change in the
 * index's reference table.
 */
using System.Xml.Linq;
using NuGet.Versioning;

namespace EvraNix.CSharp.Services;

/// <summary>The packages that indexed projects produce ("ours") and the versions of them that were indexed.</summary>
public sealed class NugetRepository(SymbolIndexDb db)
{
    public sealed record NugetVersionInfo(string Version);

    /// <summary>
    /// Case-insensitive, because the database compares the name with NOCASE.
    /// </summary>
    public bool IsOurPackage(string packageName) => db.IsProjectPackage(packageName);

    /// <summary>The indexed versions of one of our packages, newest first (NuGet version order).</summary>
    public List<NugetVersionInfo> GetAvailableVersions(string packageName) =>
        db.GetOwnPackageVersions(packageName)
            .Select(v => (Text: v, Parsed: NuGetVersion.TryParse(v, out var parsed) ? parsed : null))
            .OrderByDescending(v => v.Parsed, VersionComparer.Default)
            .Select(v => new NugetVersionInfo(v.Text))
            .ToList();

    /// <summary>
    /// Null when no version of the package was indexed.
    /// </summary>
    public string? GetLatestVersion(string packageName) => GetAvailableVersions(packageName).FirstOrDefault()?.Version;
}

/// <summary>
/// Updated plus Failed equals the number of projects found for the given ids. Errors holds one
/// "Project: message" line per failure.
/// </summary>
public sealed record NugetUpdateResult(int Updated, int Failed, List<string> Errors);

/// <summary>Rewrites the Version of a PackageReference in the chosen projects' .csproj files and updates the index.</summary>
public sealed class NugetUpdateService(SymbolIndexDb db)
{
    public async Task<NugetUpdateResult> UpdatePackageVersionAsync(string packageName, string version, IEnumerable<long> projectIds)
    {
        int updated = 0, failed = 0;
        var errors = new List<string>();
        // Ids with no project row are silently skipped.
        foreach (var project in db.GetProjects(projectIds))
        {
            try
            {
                // Whitespace is preserved so the rewritten file keeps its original layout apart
                // from the changed version.
                var document = XDocument.Load(project.CsprojPath, LoadOptions.PreserveWhitespace);
                // A project without the reference throws here, and the catch below counts it as
                // failed with a readable message.
                var reference = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "PackageReference"
                    && string.Equals(e.Attribute("Include")?.Value, packageName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"{project.ProjectName} has no PackageReference to {packageName}");
                // A Version child element is updated in place. Otherwise the attribute is set,
                // which also adds it when the reference had no version.
                if (reference.Elements().FirstOrDefault(e => e.Name.LocalName == "Version") is { } element)
                    element.Value = version;
                else
                    reference.SetAttributeValue("Version", version);
                // Keeps the file's declaration only if it had one and writes UTF-8 without a byte
                // order mark.
                var settings = new System.Xml.XmlWriterSettings { OmitXmlDeclaration = document.Declaration == null, Async = true, Encoding = new System.Text.UTF8Encoding(false) };
                await using (var writer = System.Xml.XmlWriter.Create(project.CsprojPath, settings))
                    await document.SaveAsync(writer, CancellationToken.None);
                // The index is updated only after the file was written, so a failed write leaves
                // both unchanged.
                db.SetPackageReferenceVersion(project.Id, packageName, version);
                updated++;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Xml.XmlException or UnauthorizedAccessException)
            {
                failed++;
                errors.Add($"{project.ProjectName}: {ex.Message}");
            }
        }
        return new NugetUpdateResult(updated, failed, errors);
    }
}
