/*
 * Code-behind for one row of a file tree in a Blazor view. Clicks and context-menu events are
 * forwarded to the parent through callbacks, and display lookups arrive as delegate parameters
 * with neutral defaults.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.EventAggregator;
using EvraNix.Ide.Repositories;
using EvraNix.Ide.Git;
using EvraNix.Observable;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Blazor.FileExplorer;

public partial class FileTreeNode
{
    [Parameter, EditorRequired] public FileNode Item { get; set; } = null!;
    [Parameter] public int Depth { get; set; }
    [Parameter] public FileNode? SelectedItem { get; set; }
    [Parameter] public GitRepositoryId RepositoryId { get; set; }
    [Parameter] public EventCallback<FileNode> OnItemSelected { get; set; }
    [Parameter] public EventCallback<FileNode> OnExpandRequested { get; set; }
    [Parameter] public EventCallback<FileNode> OnContextMenu { get; set; }
    [Parameter] public Predicate<GitPath>? FileFilter { get; set; }

    /// <summary>
    /// Selection is awaited before expansion, so the parent handles the select first; file nodes
    /// only raise selection.
    /// </summary>
    private async Task HandleClick()
    {
        await OnItemSelected.InvokeAsync(Item);
        
        if (Item.IsDirectory)
        {
            await OnExpandRequested.InvokeAsync(Item);
        }
    }
    
    /// <summary>
    /// The callback task is not awaited, so this returns before the parent's handler finishes.
    /// </summary>
    private void HandleContextMenu(MouseEventArgs e)
    {
        OnContextMenu.InvokeAsync(Item);
    }

    /// <summary>
    /// A null filter shows every node; otherwise the repository id plus the relative path forms the
    /// GitPath the predicate tests.
    /// </summary>
    private bool ShouldShow(FileNode item)
    {
      return FileFilter == null || FileFilter(RepositoryId + item.RelativePath);
    }

    /// <summary>
    /// The default ignores the file name and returns the same SVG markup for every file.
    /// </summary>
    [Parameter] public Func<string, string> GetFileIcon { get; set; } = _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 2c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6H6zm7 7V3.5L18.5 9H13z\"/>";
    [Parameter] public Func<string, Color> GetFileIconColor { get; set; } = _ => Color.Default;
    /// <summary>
    /// These defaults return empty strings or Color.Default, so status styling is blank unless the
    /// parent supplies lookups.
    /// </summary>
    [Parameter] public Func<GitFileStatus, string> GetFileNameClass { get; set; } = _ => string.Empty;
    [Parameter] public Func<GitFileStatus, Color> GetStatusColor { get; set; } = _ => Color.Default;
    [Parameter] public Func<GitFileStatus, string> GetStatusText { get; set; } = _ => string.Empty;
}
