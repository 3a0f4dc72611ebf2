/*
 * A chat text box that keeps its own copy of the typed text. It passes a trimmed message to the
 * parent through OnSend, either on Enter without Shift or from a send button. The button is
 * rendered only while the pointer is over the container and the text holds something other than
 * whitespace, so mouse and input events together decide what gets drawn. Escape asks the parent to
 * cancel through OnCancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Chat;

public class ChatInput : ComponentBase
{
    private ElementReference _textArea;
    private string _inputText = string.Empty;
    /// <summary>
    /// Set by the container's mouse events. Callbacks created with this component as receiver
    /// re-render it afterwards, which is how the send button appears and disappears.
    /// </summary>
    private bool _isHovered = false;

    [Parameter] public string Placeholder { get; set; } = "Type a message...";
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<string> OnSend { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-input-container");
        builder.AddAttribute(2, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseEnter));
        builder.AddAttribute(3, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseLeave));

        builder.OpenElement(5, "textarea");
        builder.AddAttribute(6, "class", "chat-input-textarea");
        builder.AddAttribute(7, "placeholder", Placeholder);
        builder.AddAttribute(8, "disabled", Disabled);
        builder.AddAttribute(9, "value", _inputText);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(11, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyUp));
        // _textArea is filled only once the element exists, so Focus works only after the first
        // render.
        builder.AddElementReferenceCapture(13, value => _textArea = value);
        builder.CloseElement();

        if (_isHovered && !string.IsNullOrWhiteSpace(_inputText))
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "send-button-overlay");
            builder.OpenComponent<MudIconButton>(17);
            builder.AddComponentParameter(18, "Icon", Icons.Material.Filled.Send);
            builder.AddComponentParameter(19, "Color", Color.Primary);
            builder.AddComponentParameter(20, "Size", Size.Medium);
            builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessage));
            builder.AddComponentParameter(22, "Disabled", Disabled);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void OnMouseEnter()
    {
        _isHovered = true;
    }

    private void OnMouseLeave()
    {
        _isHovered = false;
    }

    private void OnInput(ChangeEventArgs e)
    {
        _inputText = e.Value?.ToString() ?? string.Empty;
    }

    private async Task OnKeyUp(KeyboardEventArgs e)
    {
        // Shift+Enter is left alone so it can add a line break. Plain Enter sends, and any key
        // other than Escape does nothing here.
        if (e.Key == "Enter" && !e.ShiftKey)
        {
            await SendMessage();
        }
        else if (e.Key == "Escape")
        {
            await OnCancel.InvokeAsync();
        }
    }

    private async Task SendMessage()
    {
        // Whitespace-only text or a disabled input sends nothing and leaves the text as typed.
        if (string.IsNullOrWhiteSpace(_inputText) || Disabled)
            return;

        var message = _inputText.Trim();
        // The text is cleared before OnSend runs, so the empty box can be shown while the parent's
        // handler is still running. Trim above also strips the line break that the triggering
        // Enter leaves at the end.
        _inputText = string.Empty;

        await OnSend.InvokeAsync(message);
    }

    public async Task Focus()
    {
        await _textArea.FocusAsync();
    }

    public Task Clear()
    {
        // Only the stored text is reset here; the textarea picks it up the next time this
        // component renders.
        _inputText = string.Empty;
        return Task.CompletedTask;
    }
}
