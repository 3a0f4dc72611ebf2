using System.Diagnostics;
using EvraNix.Ide.App;
using EvraNix.Ide.Repositories;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace EvraNix.Ide.Tests;

/// <summary>A temporary folder that is removed when the test ends.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("evranix-").FullName;

    public string Write(string relative, string content)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return file;
    }

    public void Dispose()
    {
        // An IOException, for instance from a file still held open, is ignored so that it cannot
        // fail the test. The folder may then be left behind.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>Runs the library's browser scripts under node, against the stubs a test script sets up.</summary>
public static class NodeScript
{
    /// <summary>The file URL of a script in src/EvraNix.Ide.Blazor/wwwroot/js, for a dynamic import.</summary>
    public static string Url(string name) => System.Text.Json.JsonSerializer.Serialize(new Uri(Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "../../../../../src/EvraNix.Ide.Blazor/wwwroot/js", name))).AbsoluteUri);

    /// <summary>Runs the test script and returns what it printed.</summary>
    public static string Run(string testScript)
    {
        using var node = Process.Start(new ProcessStartInfo("node", testScript) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is returned first and standard error after it, so script errors end up
        // in the returned text.
        var output = node.StandardOutput.ReadToEnd() + node.StandardError.ReadToEnd();
        node.WaitForExit();
        return output.Trim();
    }
}

public static class Git
{
    public static string Run(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true };
        // "-C" runs git in the folder, and the "-c" identity is set per call so that commits work
        // without any global git config.
        foreach (var arg in (string[])["-C", folder, "-c", "user.name=Test", "-c", "user.email=test@example.com", .. args])
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"git {string.Join(' ', args)}: {error}");
        return output;
    }

    /// <summary>A repository in the folder with the files committed, and a bare origin beside the workspace when asked.</summary>
    public static string CreateRepository(string workspace, string name, Dictionary<string, string> files, string? origin = null)
    {
        var folder = Path.Combine(workspace, name);
        Directory.CreateDirectory(folder);
        // The branch is named main explicitly because tests assert that name.
        Run(folder, "init", "-q", "-b", "main");
        foreach (var (file, content) in files)
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        Run(folder, "add", "-A");
        Run(folder, "commit", "-q", "-m", "Initial commit");
        if (origin != null)
        {
            // The origin path passed in is absolute; the workspace is only the folder git runs in.
            Run(workspace, "init", "-q", "--bare", origin);
            Run(folder, "remote", "add", "origin", origin);
        }
        return folder;
    }
}

/// <summary>A bUnit context with the app's own services over a temporary workspace and index.</summary>
public class IdeTestContext : BunitContext
{
    public TempFolder Temp { get; } = new();
    public string Workspace { get; }

    public IdeTestContext()
    {
        Workspace = Directory.CreateDirectory(Path.Combine(Temp.Path, "workspace")).FullName;
        Services.AddIdeApp(Workspace, Path.Combine(Temp.Path, "index.db"));
        ConfigureServices(Services);
        // With Loose mode, JS calls that no test set up return defaults and do not fail.
        JSInterop.Mode = JSRuntimeMode.Loose;
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        SetRendererInfo(new Microsoft.AspNetCore.Components.RendererInfo("Server", true));
    }

    /// <summary>Replaces services before anything is resolved.</summary>
    protected virtual void ConfigureServices(IServiceCollection services) { }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task<GitRepositoryEntity> AddRepositoryAsync(string name, Dictionary<string, string> files, bool withOrigin = false)
    {
        // With withOrigin, the bare origin is Temp/<name>-origin.git, beside the workspace.
        var folder = Git.CreateRepository(Workspace, name, files, withOrigin ? Path.Combine(Temp.Path, name + "-origin.git") : null);
        return await Get<GitRepositoryReadModel>().AddAsync(folder);
    }

    /// <summary>Renders the MudBlazor providers that dialogs, popovers and snackbars need.</summary>
    public IRenderedComponent<MudDialogProvider> RenderProviders()
    {
        Render<MudPopoverProvider>();
        Render<MudSnackbarProvider>();
        return Render<MudDialogProvider>();
    }

    // MudBlazor's services only dispose asynchronously.
    protected override void Dispose(bool disposing)
    {
        if (!disposing)
        {
            base.Dispose(false);
            return;
        }
        // The disposing path runs MudBlazor's asynchronous dispose to completion before the
        // temporary folder is deleted. The finalizer path only calls the base.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
        Temp.Dispose();
    }
}

public static class RenderedComponentExtensions
{
    /// <summary>Waits until the component has stopped rendering, so that a click finds the handlers of its last render.</summary>
    public static IRenderedComponent<T> WaitForIdle<T>(this IRenderedComponent<T> component) where T : Microsoft.AspNetCore.Components.IComponent
    {
        // Idle means the render count stayed the same across a 150 ms sleep. Each check blocks for
        // at least that long.
        int renders;
        do
        {
            renders = component.RenderCount;
            Thread.Sleep(150);
        } while (renders != component.RenderCount);
        return component;
    }
}
