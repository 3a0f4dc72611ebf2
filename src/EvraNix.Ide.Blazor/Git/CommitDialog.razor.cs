/*
 * Shows a dialog that lists a repository's staged and unstaged changes, lets the user move files
 * between the two lists, and then commits and optionally pushes. Current changes are read from
 * IGitOperations.GetChangesAsync, while every change to the repository is sent as a command
 * through ICommandBus, addressed by RepositoryId. After each staging command the lists are
 * reloaded. All handlers share _isLoading, which disables the controls and shows spinners, and
 * _errorMessage, which is shown in an alert. The markup is built by hand in BuildRenderTree and
 * its helpers rather than from Razor markup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MicroPlumberd;
using EvraNix.FileSystem;
using EvraNix.Ide;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;

namespace EvraNix.Ide.Blazor.Git;

public class CommitDialog : ComponentBase
{
    /// <summary>
    /// Supplied as a cascading value by MudBlazor when the component is shown as a dialog; Close
    /// and Cancel on it end the dialog and return a result to whoever opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private UserProfileService UserProfile { get; set; } = default!;
    [Inject] private ICommandBus CommandBus { get; set; } = default!;
    /// <summary>
    /// Used only to read the current change lists; staging, unstaging, commit and push all go
    /// through CommandBus instead.
    /// </summary>
    [Inject] private IGitOperations GitOperations { get; set; } = default!;

    /// <summary>
    /// Working-tree path passed to GetChangesAsync; when it is empty LoadChangesAsync returns at
    /// once, so both lists stay empty and CanCommit stays false.
    /// </summary>
    [Parameter] public string LocalPath { get; set; } = string.Empty;
    [Parameter] public GitAuthCredentials Credentials { get; set; } = null!;
    /// <summary>
    /// Passed as the first argument of every CommandBus.SendAsync call, so each stage, unstage,
    /// commit and push command goes to this repository.
    /// </summary>
    [Parameter] public GitRepositoryId RepositoryId { get; set; } = null!;

    private bool _isLoading;
    private string? _errorMessage;
    /// <summary>
    /// Both change lists start as empty arrays rather than null, so the renderers and CanCommit can
    /// read Count before the first load completes or when it fails.
    /// </summary>
    private IReadOnlyList<GitChangeEntry> _stagedChanges = Array.Empty<GitChangeEntry>();
    private IReadOnlyList<GitChangeEntry> _unstagedChanges = Array.Empty<GitChangeEntry>();
    /// <summary>
    /// File paths whose checkboxes are ticked in the unstaged list; a set, so ticking the same path
    /// twice keeps one entry.
    /// </summary>
    private HashSet<string> _selectedUnstaged = new();
    private string _commitMessage = string.Empty;
    private string _authorName = string.Empty;
    private string _authorEmail = string.Empty;
    /// <summary>
    /// Starts true, so a commit is followed by a push unless the user unticks the checkbox; it also
    /// switches the Commit button label.
    /// </summary>
    private bool _pushAfterCommit = true;

    /// <summary>
    /// Every part must hold: for example, with 2 staged files, a message of only spaces and a
    /// filled author, IsNullOrWhiteSpace makes it false and the Commit button stays disabled.
    /// </summary>
    private bool CanCommit => _stagedChanges.Count > 0 &&
                              !string.IsNullOrWhiteSpace(_commitMessage) &&
                              !string.IsNullOrWhiteSpace(_authorName) &&
                              !string.IsNullOrWhiteSpace(_authorEmail);

    /// <summary>
    /// Fills the three MudDialog slots: an inline title fragment, plus the content and action
    /// renderers passed as method groups, which fit the RenderFragment signature.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers only have to be unique within one builder; each nested RenderFragment
        // lambda starts its own numbering, which is why 0, 1, 2 repeat inside the helpers.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(2);
            title.AddAttribute(3, "Row", true);
            title.AddAttribute(4, "AlignItems", AlignItems.Center);
            title.AddAttribute(5, "Spacing", 2);
            title.AddAttribute(6, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(7);
                row.AddAttribute(8, "Icon", Icons.Material.Filled.Commit);
                row.CloseComponent();
                row.OpenComponent<MudText>(9);
                row.AddAttribute(10, "Typo", Typo.h6);
                row.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "Commit & Push")));
                row.CloseComponent();
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(13, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(14, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the unstaged and staged sections, then the message, author fields, push checkbox and
    /// any error, in one vertical stack.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        // The progress bar is added above the stack only while an operation is running; it does
        // not replace the form.
        if (_isLoading)
        {
            builder.OpenComponent<MudProgressLinear>(0);
            builder.AddAttribute(1, "Indeterminate", true);
            builder.AddAttribute(2, "Class", "mb-4");
            builder.CloseComponent();
        }

        builder.OpenComponent<MudStack>(3);
        builder.AddAttribute(4, "Spacing", 3);
        builder.AddAttribute(5, "Style", "min-width: 500px;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            RenderUnstagedSection(content);
            RenderStagedSection(content);

            content.OpenComponent<MudTextField<string>>(7);
            content.AddAttribute(8, "Label", "Commit Message");
            content.AddAttribute(9, "Variant", Variant.Outlined);
            content.AddAttribute(10, "Lines", 3);
            content.AddAttribute(11, "Required", true);
            content.AddAttribute(12, "RequiredError", "Commit message is required");
            content.AddAttribute(13, "Placeholder", "Enter a descriptive commit message...");
            // Every input is disabled while _isLoading is true, so the user cannot edit values
            // while a command or reload is in flight.
            content.AddAttribute(14, "Disabled", _isLoading);
            content.AddAttribute(15, "Value", _commitMessage);
            // Created with this as the receiver, so after the value is stored the component
            // re-renders and CanCommit is checked again for the Commit button.
            content.AddAttribute(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _commitMessage = value));
            // Immediate makes the field report each keystroke instead of waiting for blur, so the
            // Commit button enables as soon as the message is typed.
            content.AddAttribute(49, "Immediate", true);
            content.CloseComponent();

            content.OpenComponent<MudStack>(17);
            content.AddAttribute(18, "Row", true);
            content.AddAttribute(19, "Spacing", 2);
            content.AddAttribute(20, "ChildContent", (RenderFragment)(author =>
            {
                author.OpenComponent<MudTextField<string>>(21);
                author.AddAttribute(22, "Label", "Author Name");
                author.AddAttribute(23, "Variant", Variant.Outlined);
                author.AddAttribute(24, "Required", true);
                author.AddAttribute(25, "Disabled", _isLoading);
                author.AddAttribute(26, "Style", "flex: 1;");
                author.AddAttribute(27, "Value", _authorName);
                author.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _authorName = value));
                author.AddAttribute(50, "Immediate", true);
                author.CloseComponent();

                author.OpenComponent<MudTextField<string>>(29);
                author.AddAttribute(30, "Label", "Author Email");
                author.AddAttribute(31, "Variant", Variant.Outlined);
                author.AddAttribute(32, "Required", true);
                author.AddAttribute(33, "InputType", InputType.Email);
                author.AddAttribute(34, "Disabled", _isLoading);
                author.AddAttribute(35, "Style", "flex: 1;");
                author.AddAttribute(36, "Value", _authorEmail);
                author.AddAttribute(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _authorEmail = value));
                author.AddAttribute(51, "Immediate", true);
                author.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<MudCheckBox<bool>>(38);
            content.AddAttribute(39, "Label", "Push to remote after commit");
            content.AddAttribute(40, "Color", Color.Primary);
            content.AddAttribute(41, "Disabled", _isLoading);
            content.AddAttribute(42, "Value", _pushAfterCommit);
            content.AddAttribute(43, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _pushAfterCommit = value));
            content.CloseComponent();

            // The alert appears only when an error is set; LoadChangesAsync and CommitAndPush
            // clear it when they start, so a stale error disappears on the next attempt.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                content.OpenComponent<MudAlert>(44);
                content.AddAttribute(45, "Severity", Severity.Error);
                content.AddAttribute(46, "Dense", true);
                content.AddAttribute(47, "ChildContent", (RenderFragment)(alert => alert.AddContent(48, _errorMessage)));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the unstaged list with per-file checkboxes and stage buttons, a Stage All header
    /// button, and a Stage Selected button that appears only when something is ticked.
    /// </summary>
    private void RenderUnstagedSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddAttribute(1, "Elevation", 0);
        builder.AddAttribute(2, "Outlined", true);
        builder.AddAttribute(3, "Class", "pa-2");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(5);
            paper.AddAttribute(6, "Row", true);
            paper.AddAttribute(7, "AlignItems", AlignItems.Center);
            paper.AddAttribute(8, "Justify", Justify.SpaceBetween);
            paper.AddAttribute(9, "Class", "mb-2");
            paper.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(11);
                header.AddAttribute(12, "Typo", Typo.subtitle2);
                header.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenComponent<MudIcon>(14);
                    text.AddAttribute(15, "Icon", Icons.Material.Filled.FolderOff);
                    text.AddAttribute(16, "Size", Size.Small);
                    text.AddAttribute(17, "Class", "mr-1");
                    text.CloseComponent();
                    text.AddContent(18, " Unstaged Changes (");
                    text.AddContent(19, _unstagedChanges.Count);
                    text.AddContent(20, ")");
                }));
                header.CloseComponent();

                header.OpenComponent<MudButton>(21);
                header.AddAttribute(22, "Size", Size.Small);
                header.AddAttribute(23, "Variant", Variant.Text);
                header.AddAttribute(24, "Color", Color.Primary);
                header.AddAttribute(25, "StartIcon", Icons.Material.Filled.Add);
                // StageAll returns a Task, so the callback is awaited and the component re-renders
                // when it finishes.
                header.AddAttribute(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StageAll));
                // Disabled both when there is nothing to stage and while an operation is running;
                // StageAll also checks the empty case itself.
                header.AddAttribute(27, "Disabled", _unstagedChanges.Count == 0 || _isLoading);
                header.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Stage All")));
                header.CloseComponent();
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudList<GitChangeEntry>>(30);
            paper.AddAttribute(31, "Dense", true);
            paper.AddAttribute(32, "Style", "max-height: 150px; overflow-y: auto;");
            paper.AddAttribute(33, "ChildContent", (RenderFragment)(list =>
            {
                // With no entries a single placeholder item is rendered; the return leaves only
                // this ChildContent lambda, so the Stage Selected block below still runs.
                if (_unstagedChanges.Count == 0)
                {
                    list.OpenComponent<MudListItem<GitChangeEntry>>(34);
                    list.AddAttribute(35, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(36);
                        item.AddAttribute(37, "Typo", Typo.body2);
                        item.AddAttribute(38, "Color", Color.Secondary);
                        item.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, "No unstaged changes")));
                        item.CloseComponent();
                    }));
                    list.CloseComponent();
                    return;
                }

                // C# gives each foreach iteration its own change variable, so every checkbox and
                // button callback below captures its own entry's path.
                foreach (var change in _unstagedChanges)
                {
                    list.OpenComponent<MudListItem<GitChangeEntry>>(41);
                    list.AddAttribute(42, "Dense", true);
                    list.AddAttribute(43, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudStack>(44);
                        item.AddAttribute(45, "Row", true);
                        item.AddAttribute(46, "AlignItems", AlignItems.Center);
                        item.AddAttribute(47, "Justify", Justify.SpaceBetween);
                        item.AddAttribute(48, "Style", "width: 100%;");
                        item.AddAttribute(49, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudStack>(50);
                            row.AddAttribute(51, "Row", true);
                            row.AddAttribute(52, "AlignItems", AlignItems.Center);
                            row.AddAttribute(53, "Spacing", 1);
                            row.AddAttribute(54, "ChildContent", (RenderFragment)(entry =>
                            {
                                entry.OpenComponent<MudCheckBox<bool>>(55);
                                // Checkbox state is read from _selectedUnstaged on each render
                                // rather than stored per item, so clearing the set unticks every
                                // box on the next render.
                                entry.AddAttribute(56, "Value", _selectedUnstaged.Contains(change.FilePath));
                                // ToggleUnstagedSelection adds or removes the path, and the
                                // receiver this re-renders, which shows or hides the Stage
                                // Selected button and updates its count.
                                entry.AddAttribute(57, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => ToggleUnstagedSelection(change.FilePath, v)));
                                entry.AddAttribute(58, "Size", Size.Small);
                                entry.AddAttribute(59, "Dense", true);
                                entry.CloseComponent();

                                entry.OpenComponent<MudText>(60);
                                entry.AddAttribute(61, "Typo", Typo.caption);
                                entry.AddAttribute(62, "Color", GetStatusColor(change.Status));
                                entry.AddAttribute(63, "Style", "font-weight: bold; width: 16px;");
                                entry.AddAttribute(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, GetStatusText(change.Status))));
                                entry.CloseComponent();

                                entry.OpenComponent<MudText>(66);
                                entry.AddAttribute(67, "Typo", Typo.body2);
                                entry.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, change.FilePath)));
                                entry.CloseComponent();
                            }));
                            row.CloseComponent();

                            row.OpenComponent<MudIconButton>(70);
                            row.AddAttribute(71, "Icon", Icons.Material.Filled.Add);
                            row.AddAttribute(72, "Size", Size.Small);
                            // Stages only this entry's path, independent of whether its checkbox
                            // is ticked.
                            row.AddAttribute(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StageFile(change.FilePath)));
                            row.AddAttribute(74, "Title", "Stage");
                            row.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    list.CloseComponent();
                }
            }));
            paper.CloseComponent();

            // Shown only while at least one path is selected; for example, with 3 ticked files the
            // label reads "Stage Selected (3)".
            if (_selectedUnstaged.Count > 0)
            {
                paper.OpenComponent<MudButton>(75);
                paper.AddAttribute(76, "Size", Size.Small);
                paper.AddAttribute(77, "Variant", Variant.Text);
                paper.AddAttribute(78, "Color", Color.Primary);
                paper.AddAttribute(79, "StartIcon", Icons.Material.Filled.Add);
                paper.AddAttribute(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StageSelected));
                paper.AddAttribute(81, "Class", "mt-1");
                paper.AddAttribute(82, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(83, "Stage Selected (");
                    text.AddContent(84, _selectedUnstaged.Count);
                    text.AddContent(85, ")");
                }));
                paper.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Mirrors the unstaged section for staged files, but without checkboxes: each entry has an
    /// unstage button and the header has Unstage All.
    /// </summary>
    private void RenderStagedSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddAttribute(1, "Elevation", 0);
        builder.AddAttribute(2, "Outlined", true);
        builder.AddAttribute(3, "Class", "pa-2");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(5);
            paper.AddAttribute(6, "Row", true);
            paper.AddAttribute(7, "AlignItems", AlignItems.Center);
            paper.AddAttribute(8, "Justify", Justify.SpaceBetween);
            paper.AddAttribute(9, "Class", "mb-2");
            paper.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(11);
                header.AddAttribute(12, "Typo", Typo.subtitle2);
                header.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenComponent<MudIcon>(14);
                    text.AddAttribute(15, "Icon", Icons.Material.Filled.CheckCircle);
                    text.AddAttribute(16, "Size", Size.Small);
                    text.AddAttribute(17, "Class", "mr-1");
                    text.AddAttribute(18, "Color", Color.Success);
                    text.CloseComponent();
                    text.AddContent(19, " Staged Changes (");
                    text.AddContent(20, _stagedChanges.Count);
                    text.AddContent(21, ")");
                }));
                header.CloseComponent();

                header.OpenComponent<MudButton>(22);
                header.AddAttribute(23, "Size", Size.Small);
                header.AddAttribute(24, "Variant", Variant.Text);
                header.AddAttribute(25, "Color", Color.Warning);
                header.AddAttribute(26, "StartIcon", Icons.Material.Filled.Remove);
                header.AddAttribute(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UnstageAll));
                // Disabled when the staged list is empty or an operation is running; UnstageAll
                // returns early on an empty list as well.
                header.AddAttribute(28, "Disabled", _stagedChanges.Count == 0 || _isLoading);
                header.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, "Unstage All")));
                header.CloseComponent();
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudList<GitChangeEntry>>(31);
            paper.AddAttribute(32, "Dense", true);
            paper.AddAttribute(33, "Style", "max-height: 150px; overflow-y: auto;");
            paper.AddAttribute(34, "ChildContent", (RenderFragment)(list =>
            {
                if (_stagedChanges.Count == 0)
                {
                    list.OpenComponent<MudListItem<GitChangeEntry>>(35);
                    list.AddAttribute(36, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(37);
                        item.AddAttribute(38, "Typo", Typo.body2);
                        item.AddAttribute(39, "Color", Color.Secondary);
                        item.AddAttribute(40, "ChildContent", (RenderFragment)(text => text.AddContent(41, "No staged changes")));
                        item.CloseComponent();
                    }));
                    list.CloseComponent();
                    return;
                }

                foreach (var change in _stagedChanges)
                {
                    list.OpenComponent<MudListItem<GitChangeEntry>>(42);
                    list.AddAttribute(43, "Dense", true);
                    list.AddAttribute(44, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudStack>(45);
                        item.AddAttribute(46, "Row", true);
                        item.AddAttribute(47, "AlignItems", AlignItems.Center);
                        item.AddAttribute(48, "Justify", Justify.SpaceBetween);
                        item.AddAttribute(49, "Style", "width: 100%;");
                        item.AddAttribute(50, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudStack>(51);
                            row.AddAttribute(52, "Row", true);
                            row.AddAttribute(53, "AlignItems", AlignItems.Center);
                            row.AddAttribute(54, "Spacing", 1);
                            row.AddAttribute(55, "ChildContent", (RenderFragment)(entry =>
                            {
                                entry.OpenComponent<MudText>(56);
                                entry.AddAttribute(57, "Typo", Typo.caption);
                                entry.AddAttribute(58, "Color", GetStatusColor(change.Status));
                                entry.AddAttribute(59, "Style", "font-weight: bold; width: 16px;");
                                entry.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, GetStatusText(change.Status))));
                                entry.CloseComponent();

                                entry.OpenComponent<MudText>(62);
                                entry.AddAttribute(63, "Typo", Typo.body2);
                                entry.AddAttribute(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, change.FilePath)));
                                entry.CloseComponent();
                            }));
                            row.CloseComponent();

                            row.OpenComponent<MudIconButton>(66);
                            row.AddAttribute(67, "Icon", Icons.Material.Filled.Remove);
                            row.AddAttribute(68, "Size", Size.Small);
                            row.AddAttribute(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnstageFile(change.FilePath)));
                            row.AddAttribute(70, "Title", "Unstage");
                            row.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    list.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders Cancel and the primary Commit button, both disabled while an operation runs.
    /// </summary>
    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(2, "Disabled", _isLoading);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddAttribute(6, "Color", Color.Primary);
        builder.AddAttribute(7, "Variant", Variant.Filled);
        builder.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAndPush));
        // Uses the same CanCommit rule that CommitAndPush checks, so the button is only clickable
        // when the method would actually send a commit.
        builder.AddAttribute(9, "Disabled", !CanCommit || _isLoading);
        // While busy the check icon is removed and a small spinner is drawn inside the label
        // instead.
        builder.AddAttribute(10, "StartIcon", _isLoading ? null : Icons.Material.Filled.Check);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            if (_isLoading)
            {
                content.OpenComponent<MudProgressCircular>(12);
                content.AddAttribute(13, "Size", Size.Small);
                content.AddAttribute(14, "Indeterminate", true);
                content.AddAttribute(15, "Class", "mr-2");
                content.CloseComponent();
            }
            // The label follows the push checkbox, reading "Commit & Push" when pushing and
            // "Commit" otherwise.
            content.AddContent(16, _pushAfterCommit ? "Commit & Push" : "Commit");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Fills in the author fields from the saved profile, then loads the change lists before the
    /// user can act.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // When the profile is not configured the author fields stay empty, and the user must type
        // them before CanCommit can be true.
        if (UserProfile.IsConfigured)
        {
            _authorName = UserProfile.AuthorName;
            _authorEmail = UserProfile.AuthorEmail;
        }

        await LoadChangesAsync();
    }

    /// <summary>
    /// Reloads both change lists from IGitOperations. It is called at startup and at the end of
    /// every staging handler, so those handlers' own _isLoading and StateHasChanged steps wrap
    /// around this one.
    /// </summary>
    private async Task LoadChangesAsync()
    {
        // An empty path skips the load entirely, and in that case any existing _errorMessage is
        // also left unchanged.
        if (string.IsNullOrEmpty(LocalPath)) return;

        _isLoading = true;
        // Clearing the error before loading means a successful reload after a failed command
        // removes the earlier message.
        _errorMessage = null;
        // Renders right away so the spinner and disabled controls appear before the await yields.
        StateHasChanged();

        try
        {
            var result = await GitOperations.GetChangesAsync(LocalPath);
            // A result that is not successful keeps the previous lists and only shows its message,
            // so the dialog keeps showing the last known state.
            if (result.Success)
            {
                _stagedChanges = result.StagedChanges;
                _unstagedChanges = result.UnstagedChanges;
            }
            else
            {
                _errorMessage = result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the read are shown as text instead of propagating out of the event
            // handler or initialization.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, failure and exception, so the controls are always enabled again
            // after a load.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Called from each unstaged checkbox; adding a path already present or removing one that is
    /// absent leaves the set unchanged.
    /// </summary>
    private void ToggleUnstagedSelection(string filePath, bool selected)
    {
        if (selected)
            _selectedUnstaged.Add(filePath);
        else
            _selectedUnstaged.Remove(filePath);
    }

    /// <summary>
    /// Sends a StageFiles command for a single path, drops that path from the selection, and
    /// reloads the lists. Any exception becomes the shown error and skips both of those later
    /// steps.
    /// </summary>
    private async Task StageFile(string filePath)
    {
        _isLoading = true;
        StateHasChanged();

        try
        {
            // Send via CommandBus
            await CommandBus.SendAsync(RepositoryId, new StageFiles
            {
                FilePaths = new RelativePath[] { (RelativePath)filePath }.ToImmutableArray()
            });
            // The path is removed from the selection only after the command succeeds; if SendAsync
            // throws, the checkbox stays ticked.
            _selectedUnstaged.Remove(filePath);

            // Refresh from service
            await LoadChangesAsync();
        }
        catch (Exception ex)
        {
            // When this runs, the reload was skipped, so the lists still show their state from
            // before the attempt.
            _errorMessage = ex.Message;
        }
        finally
        {
            // LoadChangesAsync has normally already reset the flag; this also covers the path
            // where the command threw before the reload.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Stages every ticked path in one StageFiles command, then clears the selection and reloads.
    /// </summary>
    private async Task StageSelected()
    {
        // Guards against an empty command; the Stage Selected button is only rendered when the set
        // is non-empty.
        if (_selectedUnstaged.Count == 0) return;

        _isLoading = true;
        StateHasChanged();

        try
        {
            // Send via CommandBus
            await CommandBus.SendAsync(RepositoryId, new StageFiles
            {
                FilePaths = _selectedUnstaged.Select(p => (RelativePath)p).ToImmutableArray()
            });
            // Clearing the selection only after a successful send keeps the ticks in place if the
            // command throws, so the user can retry.
            _selectedUnstaged.Clear();

            // Refresh from service
            await LoadChangesAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Builds a StageFiles command from every path in the last loaded unstaged list; files that
    /// changed on disk since that load are not included.
    /// </summary>
    private async Task StageAll()
    {
        if (_unstagedChanges.Count == 0) return;

        _isLoading = true;
        StateHasChanged();

        try
        {
            // Send via CommandBus
            await CommandBus.SendAsync(RepositoryId, new StageFiles
            {
                FilePaths = _unstagedChanges.Select(c => (RelativePath)c.FilePath).ToImmutableArray()
            });
            // All unstaged paths were just sent, so any ticked selection is cleared as well.
            _selectedUnstaged.Clear();

            // Refresh from service
            await LoadChangesAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends an UnstageFiles command for one path and reloads; the unstaged selection set is left
    /// unchanged.
    /// </summary>
    private async Task UnstageFile(string filePath)
    {
        _isLoading = true;
        StateHasChanged();

        try
        {
            // Send via CommandBus
            await CommandBus.SendAsync(RepositoryId, new UnstageFiles
            {
                FilePaths = new RelativePath[] { (RelativePath)filePath }.ToImmutableArray()
            });

            // Refresh from service
            await LoadChangesAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends every path in the current staged list as one UnstageFiles command, then reloads.
    /// </summary>
    private async Task UnstageAll()
    {
        if (_stagedChanges.Count == 0) return;

        _isLoading = true;
        StateHasChanged();

        try
        {
            // Send via CommandBus
            await CommandBus.SendAsync(RepositoryId, new UnstageFiles
            {
                FilePaths = _stagedChanges.Select(c => (RelativePath)c.FilePath).ToImmutableArray()
            });

            // Refresh from service
            await LoadChangesAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends CommitChanges and, if requested, PushCommits. The dialog closes with Ok(true) only
    /// when the commit and any requested push both succeed; otherwise it stays open and shows the
    /// error.
    /// </summary>
    private async Task CommitAndPush()
    {
        // Repeats the button's enable rule, so the method itself never sends a commit with no
        // staged files, no message or no author.
        if (!CanCommit) return;

        _isLoading = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            // Commit via CommandBus
            await CommandBus.SendAsync(RepositoryId, new CommitChanges
            {
                Message = _commitMessage,
                AuthorName = _authorName,
                AuthorEmail = _authorEmail
            });

            // Save the author info for future use
            UserProfile.AuthorName = _authorName;
            // The author is saved to the profile only after the commit command returns, so a
            // failed commit leaves the saved profile unchanged.
            UserProfile.AuthorEmail = _authorEmail;

            if (_pushAfterCommit)
            {
                // The push has its own catch so that a push failure can be reported separately
                // from the commit, which has already succeeded at this point.
                try
                {
                    // Push via CommandBus
                    await CommandBus.SendAsync(RepositoryId, new PushCommits());
                }
                catch (Exception pushEx)
                {
                    // Reloading first matters: LoadChangesAsync sets _errorMessage to null, so the
                    // push error must be assigned after it or it would be wiped.
                    await LoadChangesAsync();
                    _errorMessage = $"Commit succeeded but push failed: {pushEx.Message}";
                    // Returning here skips Close and leaves the dialog open, while the outer
                    // finally still resets _isLoading and re-renders.
                    return;
                }
            }

            // Reached only after a successful commit, followed either by no push or by a push that
            // also succeeded.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // A failed commit shows its message without reloading the lists, and the author is not
            // saved because the assignments above were skipped.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Also runs after Close has been called, so the final state update happens even when
            // the dialog is closing.
            _isLoading = false;
            StateHasChanged();
        }
    }

    private void Cancel()
    {
        // Dismisses the dialog without a result; the button is disabled while an operation runs,
        // so a running command is not left behind.
        MudDialog.Cancel();
    }

    /// <summary>
    /// Maps each status to a MudBlazor color for the status letter. Renamed and any unlisted value
    /// fall through to Color.Default, and Deleted and Conflicted share Color.Error.
    /// </summary>
    internal static Color GetStatusColor(GitFileStatus status) => status switch
    {
        GitFileStatus.Modified => Color.Warning,
        GitFileStatus.Added => Color.Success,
        GitFileStatus.Deleted => Color.Error,
        GitFileStatus.Untracked => Color.Info,
        GitFileStatus.Conflicted => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// Returns the single character shown beside each path; any unlisted status becomes one space,
    /// so the fixed-width column stays aligned.
    /// </summary>
    internal static string GetStatusText(GitFileStatus status) => status switch
    {
        GitFileStatus.Modified => "M",
        GitFileStatus.Added => "A",
        GitFileStatus.Deleted => "D",
        GitFileStatus.Untracked => "?",
        GitFileStatus.Renamed => "R",
        GitFileStatus.Conflicted => "!",
        _ => " "
    };
}
