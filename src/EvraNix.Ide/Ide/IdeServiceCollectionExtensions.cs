/*
 * Wires the IDE's singletons into dependency injection. A class that plays several roles is
 * registered once, then exposed under each interface by a factory that resolves that same
 * instance. This way, for example, ChatReadModel serves as both IChatReadModel and an
 * IEventHandler with one shared state. Command handlers are mapped per command type the same way,
 * through AddCommandHandler.
 */
using EvraNix.CSharp.Services;
using EvraNix.EventAggregator;
using EvraNix.Ide.Chat;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Git;
using EvraNix.Ide.Indexing;
using EvraNix.Ide.Intellisense;
using EvraNix.Ide.Repositories;
using MicroPlumberd;
using Microsoft.Extensions.DependencyInjection;

namespace EvraNix.Ide;

public static class IdeServiceCollectionExtensions
{
    /// <summary>
    /// The IDE's services: repositories of the workspace folder, git, chat, tools, the C# symbol index
    /// (a SQLite file at indexDb), indexing activity and intellisense. The chat model (IChatClient) is the caller's.
    /// </summary>
    public static IServiceCollection AddIdeServices(this IServiceCollection services, string workspace, string indexDb)
    {
        services.AddEventAggregator();
        services.AddPlumber();

        services.AddSingleton<IGitOperations, GitOperations>();
        services.AddSingleton<GitRepositoryReadModel>();
        // IGitPath and IGitFileSystem resolve to the GitRepositoryReadModel singleton, so all
        // three share its repository state.
        services.AddSingleton<IGitPath>(sp => sp.GetRequiredService<GitRepositoryReadModel>());
        services.AddSingleton<IGitFileSystem>(sp => sp.GetRequiredService<GitRepositoryReadModel>());
        services.AddSingleton(new IdeWorkspace(workspace));
        services.AddSingleton<GitCommandHandler>();
        // GitCommandHandler handles six command types, and each needs its own ICommandHandler<T>
        // registration pointing at the one singleton.
        AddCommandHandler<StageFiles, GitCommandHandler>(services);
        AddCommandHandler<UnstageFiles, GitCommandHandler>(services);
        AddCommandHandler<CommitChanges, GitCommandHandler>(services);
        AddCommandHandler<PushCommits, GitCommandHandler>(services);
        AddCommandHandler<RevertCommit, GitCommandHandler>(services);
        AddCommandHandler<DiscardChanges, GitCommandHandler>(services);

        services.AddSingleton<ChatReadModel>();
        services.AddSingleton<IChatReadModel>(sp => sp.GetRequiredService<ChatReadModel>());
        // Each read model adds another IEventHandler registration, so resolving all IEventHandler
        // services yields both ChatReadModel and TokenUsageReadModel.
        services.AddSingleton<IEventHandler>(sp => sp.GetRequiredService<ChatReadModel>());
        services.AddSingleton<TokenUsageReadModel>();
        services.AddSingleton<IEventHandler>(sp => sp.GetRequiredService<TokenUsageReadModel>());
        services.AddSingleton<ChatProcessor>();
        AddCommandHandler<SendChatMessage, ChatProcessor>(services);
        AddCommandHandler<ClearChatSession, ChatProcessor>(services);
        AddCommandHandler<CancelChatInteractions, ChatProcessor>(services);
        // AiToolRegistry receives every AiToolPack registered through AddIaiTool and creates its
        // functions when first resolved.
        services.AddSingleton<AiToolRegistry>();
        services.AddSingleton<IToolInvoker, ToolInvoker>();

        services.AddSingleton(_ => new SymbolIndexDb(indexDb));
        services.AddSingleton<CSharpIndexingService>();
        services.AddSingleton<SymbolHelpService>();
        services.AddSingleton<NugetRepository>();
        services.AddSingleton<NugetUpdateService>();
        services.AddSingleton<IndexingActivityStore>();

        services.AddSingleton<IRoslynProjectManager, RoslynProjectManager>();
        services.AddSingleton<ICSharpLanguageService, CSharpLanguageService>();
        return services;
    }

    /// <summary>
    /// The factory resolves THandler rather than creating a new one, so THandler must be registered
    /// itself, as the singleton calls above do.
    /// </summary>
    private static void AddCommandHandler<TCommand, THandler>(IServiceCollection services) where THandler : class, ICommandHandler<TCommand> =>
        services.AddSingleton<ICommandHandler<TCommand>>(sp => sp.GetRequiredService<THandler>());
}

/// <summary>The folder whose git repositories the IDE shows.</summary>
public sealed record IdeWorkspace(string Folder);
