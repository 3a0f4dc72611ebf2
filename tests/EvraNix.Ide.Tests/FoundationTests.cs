/*
 * Checks the shared building blocks one at a time: the event aggregator's filtering,
 * unsubscription, UI-context delivery and weak references, path conversions, JSON for shortcuts,
 * MicroPlumberd's event and command dispatch, and MudMarkdown rendering. The tests share no state;
 * the private classes at the end act as subscriber, synchronization context and handler for them.
 */
using System.Text.Json;
using EvraNix.EventAggregator;
using EvraNix.FileSystem;
using EvraNix.Ide.Blazor.Shortcuts;
using MicroPlumberd;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace EvraNix.Ide.Tests;

public class FoundationTests
{
    [Fact]
    public void Event_aggregator_delivers_to_matching_subscribers_until_the_token_is_disposed()
    {
        var events = new EvraNix.EventAggregator.EventAggregator();
        var received = new List<int>();
        // The filter passes even numbers and the third argument true keeps the subscriber alive: 1
        // is filtered out, 2 arrives, 4 comes after disposal and is dropped.
        var token = events.GetEvent<int>().Subscribe(received.Add, ThreadOption.PublisherThread, true, n => n % 2 == 0);

        events.GetEvent<int>().Publish(1);
        events.GetEvent<int>().Publish(2);
        token.Dispose();
        events.GetEvent<int>().Publish(4);

        Assert.Equal([2], received);
    }

    [Fact]
    public void UI_thread_subscribers_are_called_through_the_context_they_subscribed_on()
    {
        var events = new EvraNix.EventAggregator.EventAggregator();
        var context = new QueueingContext();
        var received = new List<string>();
        // Subscribing with UIThread captures the current context; it is reset in finally so the
        // publish below runs without it.
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            events.GetEvent<string>().Subscribe(received.Add, ThreadOption.UIThread, true, _ => true);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        events.GetEvent<string>().Publish("hello");
        // Publishing only posts to the captured context; nothing arrives until RunAll drains it.
        Assert.Empty(received);
        context.RunAll();
        Assert.Equal(["hello"], received);
    }

    [Fact]
    public void Weakly_held_subscribers_stop_receiving_once_collected()
    {
        var events = new EvraNix.EventAggregator.EventAggregator();
        var calls = 0;
        // The Listener is created inside a static local function, with false as the third
        // argument, so no strong reference outlives the call and collection removes it.
        Subscribe(events, () => calls++);
        GC.Collect();
        GC.WaitForPendingFinalizers();

        events.GetEvent<int>().Publish(1);
        Assert.Equal(0, calls);

        static void Subscribe(IEventAggregator events, Action onCall) =>
            events.GetEvent<int>().Subscribe(new Listener(onCall).On, ThreadOption.PublisherThread, false, _ => true);
    }

    [Fact]
    public void Paths_convert_from_and_to_strings()
    {
        var absolute = (AbsolutePath)"/tmp/x/../y";
        string text = absolute;
        // The .. segment is resolved; GetFullPath gives the expected form on the current platform.
        Assert.Equal(Path.GetFullPath("/tmp/y"), text);
        // Backslashes become forward slashes.
        Assert.Equal("src/a.cs", ((RelativePath)@"src\a.cs").Value);
    }

    [Fact]
    public void Shortcut_definitions_round_trip_through_json()
    {
        ShortcutDefinition shortcut = "Ctrl+Shift+K";
        var json = JsonSerializer.Serialize(shortcut);

        // The shortcut is written as a plain JSON string and reads back equal.
        Assert.Equal("Ctrl+Shift+K", JsonDocument.Parse(json).RootElement.GetString());
        Assert.Equal(shortcut, JsonSerializer.Deserialize<ShortcutDefinition>(json));
    }

    [Fact]
    public async Task Plumber_hands_events_to_every_handler_and_commands_to_their_one_handler()
    {
        var services = new ServiceCollection().AddPlumber();
        var recorder = new Recorder();
        services.AddSingleton<IEventHandler>(recorder);
        services.AddSingleton<ICommandHandler<string>>(recorder);
        var provider = services.BuildServiceProvider();

        // The recorder is both event handler and string command handler; the event with id 7 and
        // both commands reach it in order.
        await provider.GetRequiredService<IPlumberInstance>().AppendEvent("started", 7);
        await provider.GetRequiredService<ICommandBus>().SendAsync(8, "go");
        // The handler's exception reaches the caller unchanged, and the command is recorded before
        // it throws.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetRequiredService<ICommandBus>().SendAsync(9, "fail"));

        Assert.Equal(["event 7 started", "command 8 go", "command 9 fail"], recorder.Seen);
        Assert.Equal("fail!", failure.Message);
        // A command of type int has no handler, and sending it throws as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetRequiredService<ICommandBus>().SendAsync(1, 42));
    }

    [Fact]
    public void Markdown_renders_with_heading_ids()
    {
        using var context = new BunitContext();
        context.Services.AddMudMarkdownServices();

        var markdown = context.Render<MudMarkdown>(p => p.Add(m => m.Value, "### Greet method\n\nSays *hello*. <script>x</script>"));

        // The heading gets a lowercase hyphenated id, and the script tag is not rendered.
        Assert.Equal("greet-method", markdown.Find("h3").Id);
        Assert.Equal("hello", markdown.Find("em").TextContent);
        Assert.Empty(markdown.FindAll("script"));
    }

    private sealed class Listener(Action onCall)
    {
        public void On(int _) => onCall();
    }

    private sealed class QueueingContext : SynchronizationContext
    {
        /// <summary>
        /// Post queues work instead of running it; RunAll runs queued items in order, including any
        /// posted while it runs.
        /// </summary>
        private readonly Queue<(SendOrPostCallback, object?)> _queue = new();
        public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));
        public void RunAll()
        {
            while (_queue.TryDequeue(out var work))
                work.Item1(work.Item2);
        }
    }

    private sealed class Recorder : IEventHandler, ICommandHandler<string>
    {
        public List<string> Seen { get; } = new();

        public Task Handle(object id, object evt)
        {
            Seen.Add($"event {id} {evt}");
            return Task.CompletedTask;
        }

        public Task Handle(object recipientId, string command)
        {
            Seen.Add($"command {recipientId} {command}");
            return command == "fail" ? throw new InvalidOperationException("fail!") : Task.CompletedTask;
        }
    }
}
