using Microsoft.Extensions.DependencyInjection;
using EvraNix.Ide.Blazor.Shortcuts;
using EvraNix.Ide.Blazor.Search;
using MudBlazor.Services;
using MudBlazor;
using EvraNix.EventAggregator;

namespace EvraNix.Ide.Blazor;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the IDE's UI services. The markdown pipeline, the event aggregator and the
    /// shortcut manager are all resolved by ShortcutHost and MudMarkdown, so this must run before
    /// those components render.
    /// </summary>
    public static IServiceCollection AddIdeBlazorServices(this IServiceCollection services)
    {
        services.AddMudServices();
        services.AddMudMarkdownServices();
        services.AddEventAggregator();

        services.AddSingleton<IShortcutManager, ShortcutManager>();
        services.AddScoped<SearchCompletedProcessor>();

        // User profile service for git commit authorship
        services.AddSingleton<UserProfileService>();

        return services;
    }

    /// <summary>
    /// Each call adds one more ShortcutRegistration singleton. ShortcutHost receives them all as an
    /// IEnumerable and registers each with the manager on its first render.
    /// </summary>
    public static IServiceCollection RegisterShortcut(this IServiceCollection services, string shortcut)
    {
        services.AddSingleton(new ShortcutRegistration(shortcut));
        return services;
    }
}

/// <summary>
/// Service for managing user profile information used in git commits.
/// </summary>
public class UserProfileService
{
    public string AuthorName { get; set; } = string.Empty;
    public string AuthorEmail { get; set; } = string.Empty;

    /// <summary>
    /// Returns true if the user profile has been configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(AuthorName) && !string.IsNullOrWhiteSpace(AuthorEmail);
}
