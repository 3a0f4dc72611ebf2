/*
 * Builds the IDE web app: it takes the workspace and index database paths from configuration
 * (defaulting to "workspace" and "data/index.db", made absolute against the current directory),
 * registers the Razor components and IDE services, loads the workspace's git repositories, and
 * maps the pages, the help assembly and the /index build hook.
 */
using EvraNix.Ide.App;
using EvraNix.Ide.App.Components;
using EvraNix.Ide.Repositories;

var builder = WebApplication.CreateBuilder(args);
var workspace = Path.GetFullPath(builder.Configuration["Ide:Workspace"] ?? "workspace");
var indexDb = Path.GetFullPath(builder.Configuration["Ide:IndexDb"] ?? "data/index.db");

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddIdeApp(workspace, indexDb);

var app = builder.Build();
// Runs before the app starts serving, so the repository read model already holds the workspace
// when the first page renders.
await app.Services.GetRequiredService<GitRepositoryReadModel>().LoadWorkspaceAsync(workspace);

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(EvraNix.Ide.Blazor.Help.HelpPage).Assembly);
app.MapPost("/index", IdeApp.IndexProject);

app.Run();
