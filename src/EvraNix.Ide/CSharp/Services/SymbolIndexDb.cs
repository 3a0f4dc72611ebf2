/*
 * Stores the symbol index in SQLite, creating the tables on first use. Every public call opens its
 * own connection and closes it when done. Multi-step writes run in one transaction on one
 * connection. Packages own symbols and symbols own members through id columns. Projects record
 * which package they produce and their package references. Saving a package first deletes its old
 * symbols and members, so re-indexing replaces rather than duplicates. Parameters are bound
 * positionally as $a, $b and so on by Command.
 */
using Microsoft.Data.Sqlite;

namespace EvraNix.CSharp.Services;

/// <summary>A type found by the indexer, with its members, ready to be stored.</summary>
public sealed record IndexedType(
    string FullName, string SimpleName, string Kind, string? Signature, string? Documentation,
    string? SourceFile, int? SourceLine, IReadOnlyList<IndexedMember> Members);

public sealed record IndexedMember(string Name, string Kind, string Signature, string? Summary, string? SourceFile, int? SourceLine);

/// <summary>
/// IsDirect is false for references found only in the restore assets file.
/// </summary>
public sealed record PackageReferenceInfo(string PackageName, string? Version, bool IsDirect);

/// <summary>The SQLite file that holds the indexed packages, repositories, projects, types and members.</summary>
public sealed class SymbolIndexDb
{
    /// <summary>
    /// The Last fields describe the most recently indexed package and are null when none exists.
    /// </summary>
    public sealed record IndexStats(long SymbolCount, long MemberCount, long PackageCount, string? LastPackageName, string? LastPackageVersion, string? LastIndexedAt);
    public sealed record SymbolRow(long Id, string FullName, string SimpleName, string Kind, string? Signature, string? Documentation,
        string PackageName, string PackageVersion, string? SourceFile, int? SourceLine);
    public sealed record MemberRow(long Id, long SymbolId, string Name, string Kind, string Signature, string? Summary, string? SourceFile, int? SourceLine);
    public sealed record MemberMatch(MemberRow Member, string OwnerFullName);
    public sealed record RepositoryRow(string Name, string? DiskPath, string? GitRemoteUrl, string? ReadmePath);
    public sealed record RepositoryStats(string Name, long SymbolCount, long MemberCount);
    public sealed record PackageSummary(string PackageName, string? Version, int ProjectCount);
    /// <summary>
    /// Fingerprint is the hash CSharpIndexingService compares to decide whether to re-index.
    /// </summary>
    public sealed record ProjectRow(long Id, string ProjectName, string CsprojPath, string? RepositoryName, string PackageName, string PackageVersion, string Fingerprint);

    /// <summary>
    /// Column order here matches the positions QuerySymbols reads: package name at 6 and version at
    /// 7.
    /// </summary>
    private const string SymbolColumns =
        "s.id, s.full_name, s.simple_name, s.kind, s.signature, s.documentation, p.name, p.version, s.source_file, s.source_line";
    private const string MemberColumns = "m.id, m.symbol_id, m.name, m.kind, m.signature, m.summary, m.source_file, m.source_line";
    private const string ProjectColumns = "id, project_name, csproj_path, repository_name, package_name, package_version, fingerprint";

    private readonly string _connectionString;

    public SymbolIndexDb(string path)
    {
        // Creates the database's folder first, since SQLite creates the file but not missing
        // folders.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        // IF NOT EXISTS makes this safe to run on every start against an existing file. Package
        // name and version are unique together, and so is a project's csproj_path.
        Execute("""
            CREATE TABLE IF NOT EXISTS repositories(name TEXT PRIMARY KEY, disk_path TEXT, git_remote_url TEXT, readme_path TEXT);
            CREATE TABLE IF NOT EXISTS packages(id INTEGER PRIMARY KEY, name TEXT NOT NULL, version TEXT NOT NULL, repository_name TEXT,
                is_own INTEGER NOT NULL, indexed_at TEXT NOT NULL, UNIQUE(name, version));
            CREATE TABLE IF NOT EXISTS symbols(id INTEGER PRIMARY KEY, package_id INTEGER NOT NULL, full_name TEXT NOT NULL, simple_name TEXT NOT NULL,
                kind TEXT NOT NULL, signature TEXT, documentation TEXT, source_file TEXT, source_line INTEGER);
            CREATE INDEX IF NOT EXISTS ix_symbols_package ON symbols(package_id);
            CREATE INDEX IF NOT EXISTS ix_symbols_full_name ON symbols(full_name);
            CREATE TABLE IF NOT EXISTS members(id INTEGER PRIMARY KEY, symbol_id INTEGER NOT NULL, name TEXT NOT NULL, kind TEXT NOT NULL,
                signature TEXT NOT NULL, summary TEXT, source_file TEXT, source_line INTEGER);
            CREATE INDEX IF NOT EXISTS ix_members_symbol ON members(symbol_id);
            CREATE TABLE IF NOT EXISTS projects(id INTEGER PRIMARY KEY, csproj_path TEXT NOT NULL UNIQUE, project_name TEXT NOT NULL,
                repository_name TEXT, package_name TEXT NOT NULL, package_version TEXT NOT NULL, fingerprint TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS package_refs(project_id INTEGER NOT NULL, package_name TEXT NOT NULL, version TEXT, is_direct INTEGER NOT NULL);
            """);
    }

    public IndexStats GetStats()
    {
        using var connection = Open();
        // The counts reuse the connection opened for this call.
        long Count(string table) => Convert.ToInt64(Command(connection, $"SELECT COUNT(*) FROM {table}").ExecuteScalar());
        // indexed_at is stored as UTC round-trip text, which sorts chronologically as a string.
        // The id breaks ties.
        using var last = Command(connection, "SELECT name, version, indexed_at FROM packages ORDER BY indexed_at DESC, id DESC LIMIT 1").ExecuteReader();
        return last.Read()
            ? new IndexStats(Count("symbols"), Count("members"), Count("packages"), last.GetString(0), last.GetString(1), last.GetString(2))
            : new IndexStats(Count("symbols"), Count("members"), Count("packages"), null, null, null);
    }

    /// <summary>
    /// Empties every table but keeps the schema.
    /// </summary>
    public void TruncateAll() =>
        Execute("DELETE FROM members; DELETE FROM symbols; DELETE FROM packages; DELETE FROM package_refs; DELETE FROM projects; DELETE FROM repositories;");

    public SymbolRow? GetSymbolById(long id) =>
        QuerySymbols("WHERE s.id = $a", id).FirstOrDefault();

    /// <summary>
    /// A full name can exist in several packages or versions; own packages come first, then the
    /// most recently indexed.
    /// </summary>
    public List<SymbolRow> LookupByFullName(string fullName) =>
        QuerySymbols("WHERE s.full_name = $a ORDER BY p.is_own DESC, p.indexed_at DESC", fullName);

    public List<MemberRow> GetMembers(long symbolId) =>
        Query($"SELECT {MemberColumns} FROM members m WHERE m.symbol_id = $a ORDER BY m.id", ReadMember, symbolId);

    /// <summary>Types whose simple name contains the text (case-insensitive), exact matches first, then prefixes.</summary>
    public List<SymbolRow> SearchSymbols(string text, bool requireSourceFile, string? packageName, int limit = 50) =>
        QuerySymbols($"""
            WHERE s.simple_name LIKE '%' || $a || '%' ESCAPE '\'
              AND ($b = 0 OR s.source_file IS NOT NULL) AND ($c IS NULL OR p.name = $c)
            ORDER BY CASE WHEN s.simple_name = $d COLLATE NOCASE THEN 0 WHEN s.simple_name LIKE $a || '%' ESCAPE '\' THEN 1 ELSE 2 END,
                     length(s.simple_name), s.full_name
            LIMIT {limit}
            """, EscapeLike(text), requireSourceFile ? 1 : 0, packageName, text);

    /// <summary>
    /// Ranked like SearchSymbols. For "Add", a member named "Add" ranks 0, "AddRange" 1 and
    /// "TryAdd" 2, with ties broken by shorter name and then owner full name. The owner's full name
    /// is read from column 8.
    /// </summary>
    public List<MemberMatch> SearchMembers(string text, int limit = 50) =>
        Query($"""
            SELECT {MemberColumns}, s.full_name FROM members m JOIN symbols s ON s.id = m.symbol_id
            WHERE m.name LIKE '%' || $a || '%' ESCAPE '\'
            ORDER BY CASE WHEN m.name = $b COLLATE NOCASE THEN 0 WHEN m.name LIKE $a || '%' ESCAPE '\' THEN 1 ELSE 2 END,
                     length(m.name), s.full_name
            LIMIT {limit}
            """, r => new MemberMatch(ReadMember(r), r.GetString(8)), EscapeLike(text), text);

    public List<RepositoryRow> ListRepositories() =>
        Query("SELECT name, disk_path, git_remote_url, readme_path FROM repositories ORDER BY name", ReadRepository);

    public RepositoryRow? GetRepository(string name) =>
        Query("SELECT name, disk_path, git_remote_url, readme_path FROM repositories WHERE name = $a", ReadRepository, name).FirstOrDefault();

    /// <summary>
    /// Counts only packages the repository's projects produce, not external ones.
    /// </summary>
    public List<RepositoryStats> GetRepositoryStats() =>
        Query("""
            SELECT r.name,
                (SELECT COUNT(*) FROM symbols s JOIN packages p ON p.id = s.package_id WHERE p.repository_name = r.name AND p.is_own = 1),
                (SELECT COUNT(*) FROM members m JOIN symbols s ON s.id = m.symbol_id JOIN packages p ON p.id = s.package_id
                   WHERE p.repository_name = r.name AND p.is_own = 1)
            FROM repositories r ORDER BY r.name
            """, r => new RepositoryStats(r.GetString(0), r.GetInt64(1), r.GetInt64(2)));

    public List<SymbolRow> GetSymbolsByRepository(string repositoryName) =>
        QuerySymbols("WHERE p.repository_name = $a AND p.is_own = 1 ORDER BY s.full_name", repositoryName);

    public string? GetPackageRepository(string packageName, string packageVersion) =>
        Query("SELECT repository_name FROM packages WHERE name = $a AND version = $b AND repository_name IS NOT NULL",
            r => r.GetString(0), packageName, packageVersion).FirstOrDefault();

    /// <summary>
    /// Groups by exact name and version, so two versions of one package give two rows. A project
    /// counts once per row.
    /// </summary>
    public List<PackageSummary> GetAllReferencedPackages() =>
        Query("SELECT package_name, version, COUNT(DISTINCT project_id) FROM package_refs GROUP BY package_name, version",
            r => new PackageSummary(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetInt32(2)));

    public List<(ProjectRow project, string? version, bool isDirect)> GetProjectsReferencingPackage(string packageName) =>
        Query("""
            SELECT p.id, p.project_name, p.csproj_path, p.repository_name, p.package_name, p.package_version, p.fingerprint, r.version, r.is_direct FROM package_refs r JOIN projects p ON p.id = r.project_id
            WHERE r.package_name = $a COLLATE NOCASE ORDER BY p.project_name
            """, r => (ReadProject(r), r.IsDBNull(7) ? null : r.GetString(7), r.GetInt64(8) != 0), packageName);

    /// <summary>
    /// One query per id; ids without a row are dropped and the rest keep the given order.
    /// </summary>
    public List<ProjectRow> GetProjects(IEnumerable<long> ids) =>
        ids.SelectMany(id => Query($"SELECT {ProjectColumns} FROM projects WHERE id = $a", ReadProject, id)).ToList();

    public ProjectRow? GetProject(string csprojPath) =>
        Query($"SELECT {ProjectColumns} FROM projects WHERE csproj_path = $a", ReadProject, csprojPath).FirstOrDefault();

    /// <summary>True when an indexed project produces this package.</summary>
    public bool IsProjectPackage(string packageName) =>
        Query("SELECT 1 FROM projects WHERE package_name = $a COLLATE NOCASE LIMIT 1", r => true, packageName).Count > 0;

    /// <summary>Every version of this package that an indexed project has produced.</summary>
    public List<string> GetOwnPackageVersions(string packageName) =>
        Query("SELECT version FROM packages WHERE name = $a COLLATE NOCASE AND is_own = 1", r => r.GetString(0), packageName);

    /// <summary>
    /// Name matches case-insensitively, version exactly.
    /// </summary>
    public bool HasPackage(string name, string version) =>
        Query("SELECT 1 FROM packages WHERE name = $a COLLATE NOCASE AND version = $b", r => true, name, version).Count > 0;

    /// <summary>
    /// Only the direct reference row changes; a transitive row for the same package keeps its
    /// version until the project is re-indexed.
    /// </summary>
    public void SetPackageReferenceVersion(long projectId, string packageName, string version) =>
        Execute("UPDATE package_refs SET version = $b WHERE project_id = $a AND package_name = $c COLLATE NOCASE AND is_direct = 1",
            projectId, version, packageName);

    /// <summary>Replaces everything known about one project: its repository, its package's types and its package references.</summary>
    public void SaveProject(string csprojPath, string projectName, RepositoryRow? repository, string packageName, string packageVersion,
        string fingerprint, IReadOnlyList<IndexedType> types, IReadOnlyList<PackageReferenceInfo> references)
    {
        // All steps share one connection and commit together, so a failure leaves the previous
        // state of the project intact.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        if (repository != null)
            Command(connection, """
                INSERT INTO repositories(name, disk_path, git_remote_url, readme_path) VALUES($a, $b, $c, $d)
                ON CONFLICT(name) DO UPDATE SET disk_path = $b, git_remote_url = $c, readme_path = $d
                """, repository.Name, repository.DiskPath, repository.GitRemoteUrl, repository.ReadmePath).ExecuteNonQuery();
        // When the project's package name or version changed, the old package's types are removed;
        // its package row stays.
        var previous = Query(connection, $"SELECT {ProjectColumns} FROM projects WHERE csproj_path = $a", ReadProject, csprojPath).FirstOrDefault();
        if (previous != null)
            DeleteSymbols(connection, previous.PackageName, previous.PackageVersion);
        // Also clears the target package's old types, which may have come from an earlier run or
        // another project producing the same package.
        DeleteSymbols(connection, packageName, packageVersion);
        SavePackage(connection, packageName, packageVersion, repository?.Name, true, types);
        // Upsert on csproj_path keeps the project's id stable across re-indexing, so ids held
        // elsewhere stay valid.
        var projectId = Convert.ToInt64(Command(connection, """
            INSERT INTO projects(csproj_path, project_name, repository_name, package_name, package_version, fingerprint) VALUES($a, $b, $c, $d, $e, $f)
            ON CONFLICT(csproj_path) DO UPDATE SET project_name = $b, repository_name = $c, package_name = $d, package_version = $e, fingerprint = $f
            RETURNING id
            """, csprojPath, projectName, repository?.Name, packageName, packageVersion, fingerprint).ExecuteScalar());
        // References are replaced, not merged, so dropped references disappear.
        Command(connection, "DELETE FROM package_refs WHERE project_id = $a", projectId).ExecuteNonQuery();
        foreach (var reference in references)
            Command(connection, "INSERT INTO package_refs(project_id, package_name, version, is_direct) VALUES($a, $b, $c, $d)",
                projectId, reference.PackageName, reference.Version, reference.IsDirect ? 1 : 0).ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>Stores the public types of a referenced NuGet package.</summary>
    public void SaveExternalPackage(string name, string version, IReadOnlyList<IndexedType> types)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // Clears any earlier copy of this package's types before inserting, so saving twice does
        // not duplicate them.
        DeleteSymbols(connection, name, version);
        SavePackage(connection, name, version, null, false, types);
        transaction.Commit();
    }

    private static void SavePackage(SqliteConnection connection, string name, string version, string? repository, bool own, IReadOnlyList<IndexedType> types)
    {
        // Upsert keyed on name and version. It returns the existing or new id and marks the
        // package own or external according to the last save.
        var packageId = Convert.ToInt64(Command(connection, """
            INSERT INTO packages(name, version, repository_name, is_own, indexed_at) VALUES($a, $b, $c, $d, $e)
            ON CONFLICT(name, version) DO UPDATE SET repository_name = $c, is_own = $d, indexed_at = $e
            RETURNING id
            """, name, version, repository, own ? 1 : 0, DateTime.UtcNow.ToString("o")).ExecuteScalar());
        foreach (var type in types)
        {
            // Each type's new id is needed to link its members.
            var symbolId = Convert.ToInt64(Command(connection, """
                INSERT INTO symbols(package_id, full_name, simple_name, kind, signature, documentation, source_file, source_line)
                VALUES($a, $b, $c, $d, $e, $f, $g, $h) RETURNING id
                """, packageId, type.FullName, type.SimpleName, type.Kind, type.Signature, type.Documentation, type.SourceFile, type.SourceLine).ExecuteScalar());
            foreach (var m in type.Members)
                Command(connection, """
                    INSERT INTO members(symbol_id, name, kind, signature, summary, source_file, source_line) VALUES($a, $b, $c, $d, $e, $f, $g)
                    """, symbolId, m.Name, m.Kind, m.Signature, m.Summary, m.SourceFile, m.SourceLine).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Members go first because their selection goes through the symbols still in place.
    /// </summary>
    private static void DeleteSymbols(SqliteConnection connection, string name, string version) =>
        Command(connection, """
            DELETE FROM members WHERE symbol_id IN (SELECT s.id FROM symbols s JOIN packages p ON p.id = s.package_id WHERE p.name = $a AND p.version = $b);
            DELETE FROM symbols WHERE package_id IN (SELECT id FROM packages WHERE name = $a AND version = $b);
            """, name, version).ExecuteNonQuery();

    /// <summary>
    /// The where text follows the join, so callers can filter and order on both s and p columns.
    /// </summary>
    private List<SymbolRow> QuerySymbols(string where, params object?[] args) =>
        Query($"SELECT {SymbolColumns} FROM symbols s JOIN packages p ON p.id = s.package_id {where}", r => new SymbolRow(
            r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), Text(r, 4), Text(r, 5), r.GetString(6), r.GetString(7),
            Text(r, 8), r.IsDBNull(9) ? null : r.GetInt32(9)), args);

    private static MemberRow ReadMember(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), Text(r, 5), Text(r, 6), r.IsDBNull(7) ? null : r.GetInt32(7));

    private static RepositoryRow ReadRepository(SqliteDataReader r) => new(r.GetString(0), Text(r, 1), Text(r, 2), Text(r, 3));

    private static ProjectRow ReadProject(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), Text(r, 3), r.GetString(4), r.GetString(5), r.GetString(6));

    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Escapes backslash first, then % and _, so the text matches literally. Example: "a_b" becomes
    /// "a\_b" and no longer matches "axb".
    /// </summary>
    private static string EscapeLike(string text) => text.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    /// <summary>
    /// Opens a connection for this query alone and disposes it with the result already read.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        using var connection = Open();
        return Query(connection, sql, read, args);
    }

    private static List<T> Query<T>(SqliteConnection connection, string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        using var reader = Command(connection, sql, args).ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(read(reader));
        return rows;
    }

    private void Execute(string sql, params object?[] args)
    {
        using var connection = Open();
        Command(connection, sql, args).ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>A command whose parameters $a, $b, … take the arguments in order.</summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params object?[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Example: arguments ("Foo", null) bind $a = "Foo" and $b = NULL, since null becomes
        // DBNull.
        for (var i = 0; i < args.Length; i++)
            command.Parameters.AddWithValue("$" + (char)('a' + i), args[i] ?? DBNull.Value);
        return command;
    }
}
