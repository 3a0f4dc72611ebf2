using System.Collections.Specialized;

namespace EvraNix.Ide.Indexing;

public enum IndexingOutcome { Indexed, Skipped, Failed }

/// <summary>One project a build asked the IDE to index, and how that went.</summary>
public sealed record IndexingActivity(
    DateTimeOffset Timestamp, string ProjectPath, string Toolchain, IndexingOutcome Outcome,
    int SourceTypes = 0, int PackageTypes = 0, string? Error = null)
{
    public string ProjectName => Path.GetFileNameWithoutExtension(ProjectPath);
}

/// <summary>The recent indexing triggers, newest first, the last 200 kept.</summary>
public sealed class IndexingActivityStore
{
    public const int Capacity = 200;

    public ObservableCollection<IndexingActivity> Items { get; } = new();

    public event NotifyCollectionChangedEventHandler? Changed
    {
        add => Items.CollectionChanged += value;
        remove => Items.CollectionChanged -= value;
    }

    public void Add(IndexingActivity activity)
    {
        lock (Items)
        {
            Items.Insert(0, activity);
            while (Items.Count > Capacity)
                Items.RemoveAt(Items.Count - 1);
        }
    }
}
