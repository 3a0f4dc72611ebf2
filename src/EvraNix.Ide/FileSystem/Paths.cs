namespace EvraNix.FileSystem;

/// <summary>An absolute path on this machine's disk.</summary>
public sealed record AbsolutePath(string Value)
{
    public static explicit operator AbsolutePath(string path) => new(Path.GetFullPath(path));
    public static implicit operator string(AbsolutePath path) => path.Value;
    public override string ToString() => Value;
}

/// <summary>A path relative to a root folder, always with '/' separators.</summary>
public sealed record RelativePath(string Value)
{
    public static explicit operator RelativePath(string path) => new(path.Replace('\\', '/').TrimStart('/'));
    public static implicit operator string(RelativePath path) => path.Value;
    public override string ToString() => Value;
}
