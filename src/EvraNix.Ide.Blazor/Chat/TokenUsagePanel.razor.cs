/*
 * Shows token usage and estimated cost for one repository, read from an injected read model. Stats
 * are reloaded on first initialisation, whenever parameters are set, and when the model reports a
 * change for the same repository. The daily maximum is cached alongside the stats so chart bars
 * scale against the busiest day. The subscription made at initialisation is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Blazor.Chat;

public partial class TokenUsagePanel : ComponentBase, IDisposable
{
    private RepositoryUsageStats _stats;
    /// <summary>
    /// Largest daily total, never below 1, used as the divisor for bar heights.
    /// </summary>
    private int _maxDailyTokens;

    [Inject]
    private TokenUsageReadModel UsageModel { get; set; } = null!;

    /// <summary>
    /// Gets or sets the repository ID to show usage for.
    /// </summary>
    [Parameter, EditorRequired]
    public GitRepositoryId RepositoryId { get; set; }

    /// <summary>
    /// Gets or sets whether to show the daily chart.
    /// </summary>
    [Parameter]
    public bool ShowChart { get; set; } = true;

    /// <summary>
    /// Gets or sets additional CSS classes.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Gets or sets inline styles.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    protected override void OnInitialized()
    {
        // Subscribed once here and removed in Dispose, so the model stops calling back into a
        // disposed component.
        UsageModel.OnUsageChanged += OnUsageChanged;
        RefreshStats();
    }

    protected override void OnParametersSet()
    {
        RefreshStats();
    }

    private void RefreshStats()
    {
        _stats = UsageModel.GetStats(RepositoryId);
        _maxDailyTokens = _stats.DailyBreakdown.Count > 0
            ? _stats.DailyBreakdown.Max(d => d.Usage.TotalTokens)
            : 1;

        // Catches days that all total zero, so bar heights divide by 1 rather than 0.
        if (_maxDailyTokens == 0) _maxDailyTokens = 1;
    }

    private void OnUsageChanged(GitRepositoryId repositoryId)
    {
        if (repositoryId == RepositoryId)
        {
            RefreshStats();
            // InvokeAsync runs the re-render on the component's dispatcher, whatever thread raised
            // the event.
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Example: 1500 becomes "1.5K"; values under 1000 print unchanged.
    /// </summary>
    private static string FormatTokens(int tokens)
    {
        if (tokens >= 1_000_000)
            return $"{tokens / 1_000_000.0:F1}M";
        if (tokens >= 1_000)
            return $"{tokens / 1_000.0:F1}K";
        return tokens.ToString();
    }

    private static string FormatCost(decimal cost)
    {
        if (cost == 0)
            return "$0.00";
        // Nonzero costs below a cent would otherwise round to "$0.00".
        if (cost < 0.01m)
            return "< $0.01";
        if (cost < 100)
            return $"${cost:F2}";
        return $"${cost:F0}";
    }

    private static Color GetCostColor(decimal cost)
    {
        if (cost < 0.10m)
            return Color.Success;
        if (cost < 1.00m)
            return Color.Info;
        if (cost < 10.00m)
            return Color.Warning;
        return Color.Error;
    }

    private double GetInputPercentage()
    {
        var total = _stats.TotalUsage.TotalTokens;
        // A zero total returns 0 instead of dividing by zero.
        if (total <= 0) return 0;
        return (double)_stats.TotalUsage.InputTokens / total * 100;
    }

    private double GetOutputPercentage()
    {
        var total = _stats.TotalUsage.TotalTokens;
        if (total <= 0) return 0;
        return (double)_stats.TotalUsage.OutputTokens / total * 100;
    }

    private double GetBarHeight(int tokens)
    {
        // Example: 500 tokens with a 2000-token busiest day gives a 25% bar.
        return (double)tokens / _maxDailyTokens * 100;
    }

    private string GetDayTooltip(DailyTokenUsage day)
    {
        return $"{day.Date:MMM dd}: {FormatTokens(day.Usage.TotalTokens)} tokens ({FormatCost(day.Usage.EstimatedCostUsd)})";
    }

    public void Dispose()
    {
        UsageModel.OnUsageChanged -= OnUsageChanged;
    }
}
