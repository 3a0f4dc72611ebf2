using ChatModelStandIn;
using EvraNix.CSharp.Services;
using EvraNix.Ide.App.Tools;
using EvraNix.Ide.Blazor;
using EvraNix.Ide.Chat.Tools;
using EvraNix.Ide.Indexing;
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.App;

public static class IdeApp
{
    /// <summary>Everything the IDE's pages need: the library's UI services, the IDE services, the chat model and the app's tools.</summary>
    public static IServiceCollection AddIdeApp(this IServiceCollection services, string workspace, string indexDb)
    {
        services.AddIdeBlazorServices();
        services.AddIdeServices(workspace, indexDb);
        services.AddSingleton<IChatClient, StandInChatClient>();
        services.AddIaiTool<WorkspaceTools>();
        services.RegisterShortcut("Ctrl+F");
        return services;
    }

    /// <summary>POST /index?project=…&amp;toolchain=…: a build asks to index one project; the outcome is recorded for the Indexing page.</summary>
    public static IndexingActivity IndexProject(string project, string? toolchain, CSharpIndexingService indexer, IndexingActivityStore activity)
    {
        IndexingActivity record;
        try
        {
            var result = indexer.IndexProject(project);
            record = new IndexingActivity(DateTimeOffset.Now, project, toolchain ?? "", result.Outcome, result.SourceTypes, result.PackageTypes);
        }
        catch (Exception ex)
        {
            record = new IndexingActivity(DateTimeOffset.Now, project, toolchain ?? "", IndexingOutcome.Failed, Error: ex.Message);
        }
        activity.Add(record);
        return record;
    }
}
