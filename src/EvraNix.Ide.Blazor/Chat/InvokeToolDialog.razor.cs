/*
 * Lets a user run one AIFunction by hand from a dialog. OnParametersSet reads the function's
 * underlying method parameters, leaving out CancellationToken ones. The dialog renders one text
 * field per parameter and converts each edit into the parameter's CLR type in _args. Invoke passes
 * that dictionary to the injected IToolInvoker and shows either the result as indented JSON or the
 * exception message. While a call is in flight, _running disables every field and both buttons.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Chat;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Chat
{
    public class InvokeToolDialog : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// SVG path markup passed as the Invoke button's StartIcon.
        /// </summary>
        private const string PlayArrowIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";

        private string _error;
        private string _resultJson;
        private bool _running;
        /// <summary>
        /// Holds coerced argument values keyed by parameter name. Only fields the user has edited
        /// get a key, so untouched parameters are absent from what the invoker receives.
        /// </summary>
        private readonly Dictionary<string, object> _args = new Dictionary<string, object>( StringComparer.Ordinal );

        /// <summary>
        /// Rebuilt from Function on every parameter set, so the form always reflects the current
        /// function.
        /// </summary>
        private IReadOnlyList<ParameterInfo> _parameters = Array.Empty<ParameterInfo>();

        [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; }

        [Parameter, EditorRequired] public AIFunction Function { get; set; }
        /// <summary>
        /// Used as the chat id in the ToolInvocationContext built by DoInvoke.
        /// </summary>
        [Parameter] public string ChatId { get; set; } = "manual";

        [Microsoft.AspNetCore.Components.Inject] private IToolInvoker Invoker { get; set; }

        private static readonly JsonSerializerOptions s_resultJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// Sequence numbers are fixed literals that continue across RenderContent and
        /// RenderActions. The diff relies on each call site keeping a constant number.
        /// </summary>
        protected override void BuildRenderTree( RenderTreeBuilder builder )
        {
            builder.OpenComponent<MudDialog>( 0 );
            builder.AddAttribute( 1, "DialogContent", (RenderFragment)RenderContent );
            builder.AddAttribute( 38, "DialogActions", (RenderFragment)RenderActions );
            builder.CloseComponent();
        }

        private void RenderContent( RenderTreeBuilder builder )
        {
            builder.OpenComponent<MudStack>( 2 );
            builder.AddComponentParameter( 3, "Spacing", 3 );
            builder.AddAttribute( 4, "ChildContent", (RenderFragment)( stack =>
            {
                stack.OpenComponent<MudText>( 5 );
                stack.AddComponentParameter( 6, "Typo", Typo.body2 );
                stack.AddComponentParameter( 7, "Style", "opacity: 0.7;" );
                stack.AddAttribute( 8, "ChildContent", (RenderFragment)( t => t.AddContent( 9, Function.Description ) ) );
                stack.CloseComponent();

                // Reached both when the function has no underlying method and when its only
                // parameters are CancellationTokens.
                if ( _parameters.Count == 0 )
                {
                    stack.OpenComponent<MudText>( 10 );
                    stack.AddComponentParameter( 11, "Typo", Typo.body2 );
                    stack.AddAttribute( 12, "ChildContent", (RenderFragment)( t => t.AddContent( 13, "This function takes no parameters." ) ) );
                    stack.CloseComponent();
                }
                else
                {
                    // Every iteration reuses sequence numbers 14–20 without a key, so fields are
                    // matched to parameters by position.
                    foreach ( var p in _parameters )
                    {
                        var description = GetDescription( p );
                        stack.OpenComponent<MudTextField<string>>( 14 );
                        // The field receives the stored value's ToString rather than the typed
                        // text. For an int parameter, typing "007" stores 7 and "7" is passed
                        // back.
                        stack.AddComponentParameter( 15, "Value", GetArgString( p.Name ) );
                        // The lambda captures this iteration's p, so each field writes to its own
                        // parameter.
                        stack.AddComponentParameter( 16, "ValueChanged", EventCallback.Factory.Create<string>( this, v => SetArg( p, v ) ) );
                        // An asterisk marks a parameter that is not optional.
                        stack.AddComponentParameter( 17, "Label", p.Name + (p.IsOptional ? "" : " *") );
                        // For example, an int parameter described as "Max rows" gets the helper
                        // text "int — Max rows".
                        stack.AddComponentParameter( 18, "HelperText", FormatType( p.ParameterType ) + (string.IsNullOrEmpty( description ) ? "" : " — " + description) );
                        stack.AddComponentParameter( 19, "Variant", Variant.Outlined );
                        stack.AddComponentParameter( 20, "Disabled", _running );
                        stack.CloseComponent();
                    }
                }

                // DoInvoke clears both _error and _resultJson before a call and sets at most one
                // of them, so the alert and the result never come from the same call.
                if ( _error != null )
                {
                    stack.OpenComponent<MudAlert>( 21 );
                    stack.AddComponentParameter( 22, "Severity", Severity.Error );
                    stack.AddAttribute( 23, "ChildContent", (RenderFragment)( t => t.AddContent( 24, _error ) ) );
                    stack.CloseComponent();
                }

                if ( _resultJson != null )
                {
                    stack.OpenComponent<MudText>( 25 );
                    stack.AddComponentParameter( 26, "Typo", Typo.subtitle2 );
                    stack.AddAttribute( 27, "ChildContent", (RenderFragment)( t => t.AddContent( 28, "Result" ) ) );
                    stack.CloseComponent();

                    stack.OpenComponent<MudPaper>( 30 );
                    stack.AddComponentParameter( 31, "Class", "pa-2" );
                    stack.AddComponentParameter( 32, "Outlined", true );
                    stack.AddComponentParameter( 33, "Style", "max-height: 400px; overflow: auto; background: var(--mud-palette-background-gray);" );
                    stack.AddAttribute( 34, "ChildContent", (RenderFragment)( paper =>
                    {
                        paper.OpenElement( 35, "pre" );
                        paper.AddAttribute( 36, "style", "margin: 0; white-space: pre-wrap; word-break: break-all; font-size: 0.85em;" );
                        paper.AddContent( 37, _resultJson );
                        paper.CloseElement();
                    } ) );
                    stack.CloseComponent();
                }
            } ) );
            builder.CloseComponent();
        }

        private void RenderActions( RenderTreeBuilder builder )
        {
            builder.OpenComponent<MudButton>( 39 );
            builder.AddComponentParameter( 40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, Close ) );
            builder.AddComponentParameter( 41, "Disabled", _running );
            builder.AddAttribute( 42, "ChildContent", (RenderFragment)( t => t.AddContent( 43, "Close" ) ) );
            builder.CloseComponent();

            builder.OpenComponent<MudButton>( 45 );
            builder.AddComponentParameter( 46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>( this, DoInvoke ) );
            builder.AddComponentParameter( 47, "Variant", Variant.Filled );
            builder.AddComponentParameter( 48, "Color", Color.Primary );
            builder.AddComponentParameter( 49, "StartIcon", PlayArrowIcon );
            builder.AddComponentParameter( 50, "Disabled", _running );
            builder.AddAttribute( 51, "ChildContent", (RenderFragment)( t => t.AddContent( 52, _running ? "Invoking..." : "Invoke" ) ) );
            builder.CloseComponent();
        }

        protected override void OnParametersSet()
        {
            // When UnderlyingMethod is null the form shows no fields, but Invoke still sends
            // _args, which is then empty.
            var m = Function.UnderlyingMethod;
            _parameters = m is null
                ? Array.Empty<ParameterInfo>()
                : m.GetParameters().Where( p => p.ParameterType != typeof( System.Threading.CancellationToken ) ).ToArray();
        }

        // Typed accessors — bind() can't index a Dictionary.
        private string GetArgString( string key ) => _args.TryGetValue( key, out var v ) ? (v?.ToString() ?? string.Empty) : string.Empty;

        /// <summary>Stores a field's raw string value as its coerced .NET value (empty → null).</summary>
        private void SetArg( ParameterInfo p, string raw )
        {
            // A cleared field stores null under the name rather than removing the key, so the
            // invoker still receives that name with a null value.
            if ( string.IsNullOrEmpty( raw ) )
                _args[ p.Name! ] = null;
            else
                _args[ p.Name! ] = CoerceArgument( p.ParameterType, raw );
        }

        private async Task DoInvoke()
        {
            // These assignments happen before the first await, so the render that follows the
            // handler's synchronous part already shows "Invoking..." and disabled controls.
            _running = true;
            _error = null;
            _resultJson = null;
            try
            {
                // The source is tagged "manual" alongside ChatId.
                var ctx = new ToolInvocationContext( ChatId, null, "manual" );
                var result = await Invoker.InvokeAsync( Function.Name, _args, ctx );
                // A null result is shown as the literal text "null" instead of being serialized.
                _resultJson = result == null
                    ? "null"
                    : JsonSerializer.Serialize( result, s_resultJsonOptions );
            }
            catch ( Exception ex )
            {
                // Only the message is kept. _args is left intact so the user can edit and retry.
                _error = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the controls are always re-enabled.
                _running = false;
            }
        }

        private void Close() => MudDialog.Close();

        /// <summary>Coerce a raw string into the parameter's CLR type.</summary>
        private static object CoerceArgument( Type targetType, string raw )
        {
            // Unwraps Nullable<T>, so an int? parameter parses exactly like an int.
            var t = Nullable.GetUnderlyingType( targetType ) ?? targetType;
            if ( t == typeof( string ) ) return raw;
            // A failed parse falls through to the final return. For example, "abc" for an int
            // parameter is stored as the string "abc" and left to the invoker.
            if ( t == typeof( bool ) && bool.TryParse( raw, out var b ) ) return b;
            if ( t == typeof( int ) && int.TryParse( raw, out int i ) ) return i;
            if ( t == typeof( long ) && long.TryParse( raw, out long l ) ) return l;
            // double.TryParse uses the current culture, so the decimal separator it accepts
            // follows that culture.
            if ( t == typeof( double ) && double.TryParse( raw, out double d ) ) return d;
            if ( t == typeof( Guid ) && Guid.TryParse( raw, out var g ) ) return g;
            // The enum match ignores case, so "red" parses to a member named Red.
            if ( t.IsEnum && Enum.TryParse( t, raw, true, out var e ) ) return e;
            return raw; // complex/unknown types: pass the raw string
        }

        private static string GetDescription( ParameterInfo p ) =>
            p.GetCustomAttribute<DescriptionAttribute>()?.Description;

        /// <summary>
        /// Builds the short type label for helper text. Nullable types show their underlying name,
        /// so int? becomes "int". Any other type falls back to Type.Name, so List&lt;string&gt;
        /// appears as "List`1".
        /// </summary>
        private static string FormatType( Type type )
        {
            var t = Nullable.GetUnderlyingType( type ) ?? type;
            if ( t == typeof( string ) ) return "string";
            if ( t == typeof( int ) ) return "int";
            if ( t == typeof( long ) ) return "long";
            if ( t == typeof( bool ) ) return "bool";
            if ( t == typeof( double ) ) return "double";
            if ( t == typeof( Guid ) ) return "guid";
            return t.Name;
        }
    }
}
