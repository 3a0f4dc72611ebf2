/*
 * Builds token totals per repository from chat events. Handle learns each chat's repository from
 * ChatSessionStarted, then records every later ChatResponseCompleted of that chat with its day and
 * token counts. GetStats filters those records for one repository and sums them into windows and a
 * daily series. Both methods share the two collections under one lock, and OnUsageChanged fires
 * only after a recorded answer.
 */
using EvraNix.Ide.Git;
using MicroPlumberd;

namespace EvraNix.Ide.Chat;

public sealed record TokenUsage(int InputTokens, int OutputTokens)
{
    public int TotalTokens => InputTokens + OutputTokens;
    /// <summary>$3 per million input tokens, $15 per million output tokens.</summary>
    public decimal EstimatedCostUsd => InputTokens * 3m / 1_000_000 + OutputTokens * 15m / 1_000_000;
}

public sealed record DailyTokenUsage(DateOnly Date, TokenUsage Usage);

public sealed record RepositoryUsageStats(
    TokenUsage TodayUsage, TokenUsage Last7DaysUsage, TokenUsage Last30DaysUsage, TokenUsage TotalUsage,
    int TotalRequests, IReadOnlyList<DailyTokenUsage> DailyBreakdown);

/// <summary>Token usage of the chat answers, per repository and day (UTC).</summary>
public sealed class TokenUsageReadModel : IEventHandler
{
    private readonly Dictionary<ChatId, GitRepositoryId> _repositories = new();
    private readonly List<(GitRepositoryId Repository, DateOnly Day, int Input, int Output)> _answers = new();

    public event Action<GitRepositoryId>? OnUsageChanged;

    public Task Handle(object id, object evt)
    {
        GitRepositoryId? changed = null;
        lock (_answers)
        {
            if (evt is ChatSessionStarted started && id is ChatId chat)
                _repositories[chat] = started.RepositoryId;
            else if (evt is ChatResponseCompleted done && id is ChatId answered && _repositories.TryGetValue(answered, out var repository))
            {
                // The day is the date part of CompletedAt as stored. An answer whose chat had no
                // ChatSessionStarted handled before it is not recorded at all, because no
                // repository is known for it.
                _answers.Add((repository, DateOnly.FromDateTime(done.CompletedAt), done.InputTokens, done.OutputTokens));
                changed = repository;
            }
        }
        // Raised after leaving the lock, so a subscriber's work, such as calling GetStats, does
        // not run while the lock is held.
        if (changed != null)
            OnUsageChanged?.Invoke(changed);
        return Task.CompletedTask;
    }

    public RepositoryUsageStats GetStats(GitRepositoryId repositoryId)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        List<(GitRepositoryId Repository, DateOnly Day, int Input, int Output)> answers;
        lock (_answers)
            answers = _answers.Where(a => a.Repository == repositoryId).ToList();
        // Windows count back inclusively from today. AddDays(-6) spans today and the six days
        // before it, which is 7 days, so on day 10 the window starts at day 4. AddDays(-29) spans
        // 30 days.
        TokenUsage Since(DateOnly first) => Sum(answers.Where(a => a.Day >= first));
        // The breakdown always has 30 entries, oldest first and ending with today. Days without
        // answers get zero usage.
        return new RepositoryUsageStats(
            Since(today), Since(today.AddDays(-6)), Since(today.AddDays(-29)), Sum(answers), answers.Count,
            Enumerable.Range(0, 30).Select(i => today.AddDays(i - 29))
                .Select(day => new DailyTokenUsage(day, Sum(answers.Where(a => a.Day == day)))).ToList());
    }

    private static TokenUsage Sum(IEnumerable<(GitRepositoryId, DateOnly, int Input, int Output)> answers) =>
        answers.Aggregate(new TokenUsage(0, 0), (sum, a) => new TokenUsage(sum.InputTokens + a.Input, sum.OutputTokens + a.Output));
}
