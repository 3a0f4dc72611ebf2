/*
 * Shows a dialog that asks for a repository name and returns the model when Create is clicked, or
 * cancels the dialog. The render tree is built by hand: a MudForm wraps one required text field
 * bound to Model.Name, and the form reports its validity back into _isValid, which disables the
 * Create button. When the model arrives with a name already filled in, OnAfterRenderAsync runs
 * form validation once, on the render after the first, so the button can become enabled without
 * any typing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Git;

public class CreateRepositoryDialog : ComponentBase
{
    /// <summary>
    /// Set once the pre-filled name has been validated, so later renders do not validate it again.
    /// </summary>
    private bool _evaluated;
    /// <summary>
    /// Assigned by the reference capture during rendering, so it is null until the first render has
    /// run.
    /// </summary>
    private MudForm? _form;
    /// <summary>
    /// Starts false, so Create stays disabled until the form reports the name as valid.
    /// </summary>
    private bool _isValid;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor can diff renders; keep each one
        // unique and constant when editing.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<MudIcon>(5);
                text.AddComponentParameter(6, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V8c0-1.11-.89-2-2-2zm-1 8h-3v3h-2v-3h-3v-2h3V9h2v3h3v2z\"/>");
                text.AddComponentParameter(7, "Class", "mr-2");
                text.CloseComponent();
                text.AddMarkupContent(8, "\n            Create Repository\n        ");
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(9, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudForm>(10);
            content.AddComponentParameter(11, "IsValid", _isValid);
            // Two-way binding with the form's validity; each validation the form runs updates
            // _isValid here.
            content.AddComponentParameter(12, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _isValid = value));
            content.AddAttribute(13, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudTextField<string>>(14);
                form.AddComponentParameter(15, "AutoFocus", true);
                form.AddComponentParameter(16, "Label", "Name");
                form.AddComponentParameter(17, "Required", true);
                form.AddComponentParameter(18, "RequiredError", "Name is required");
                form.AddComponentParameter(19, "Variant", Variant.Outlined);
                form.AddComponentParameter(20, "Placeholder", "my-repository");
                form.AddComponentParameter(21, "Value", Model.Name);
                form.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Name = value));
                form.CloseComponent();
            }));
            content.AddComponentReferenceCapture(23, reference => _form = (MudForm)reference);
            content.CloseComponent();
        }));
        builder.AddAttribute(24, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(25);
            actions.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddComponentParameter(27, "Size", Size.Small);
            actions.AddAttribute(28, "ChildContent", (RenderFragment)(label => label.AddContent(29, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(30, "\n        ");
            actions.OpenComponent<MudButton>(31);
            actions.AddComponentParameter(32, "Color", Color.Primary);
            actions.AddComponentParameter(33, "Variant", Variant.Filled);
            actions.AddComponentParameter(34, "Size", Size.Small);
            actions.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // Recomputed on every render, so a validity change shows only after a re-render.
            actions.AddComponentParameter(36, "Disabled", !_isValid);
            actions.AddAttribute(37, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(38, "\n            Create\n        ")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    [CascadingParameter]
    public IMudDialogInstance? MudDialog { get; set; }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A blank name needs no early check; the form validates once the user types.
        if (_evaluated || string.IsNullOrWhiteSpace(Model.Name))
            return;
        // On the first pass another render is requested and validation waits for that next pass.
        if (firstRender)
        {
            StateHasChanged();
            return;
        }
        // Set before the await so a render that happens during validation cannot start a second
        // one.
        _evaluated = true;
        await _form!.Validate();
        // Validate updates _isValid through the callback; re-rendering applies it to the Create
        // button.
        StateHasChanged();
    }

    private void Cancel() => MudDialog!.Cancel();

    private void Submit()
    {
        // Also blocks a submit that arrives while the form is invalid.
        if (_isValid)
            MudDialog!.Close(DialogResult.Ok(Model));
    }

    /// <summary>
    /// The caller may pass a pre-filled name; this same instance is edited in place and returned in
    /// the Ok result.
    /// </summary>
    [Parameter]
    public CreateRepositoryModel Model { get; set; } = new();

    public class CreateRepositoryModel
    {
        public string Name { get; set; } = string.Empty;
    }
}
