// Stand-in for the MicroPlumberd event store and command bus, which no registry here serves.
// In memory: AppendEvent hands each event to every registered IEventHandler at once;
// SendAsync awaits the one ICommandHandler<T> registered for the command's type.
using Microsoft.Extensions.DependencyInjection;

namespace MicroPlumberd;

public interface IPlumberInstance
{
    Task AppendEvent(object evt, object id);
}

public interface ICommandBus
{
    Task SendAsync(object recipientId, object command);
}

/// <summary>A read model or processor that receives every appended event.</summary>
public interface IEventHandler
{
    Task Handle(object id, object evt);
}

public interface ICommandHandler<in TCommand>
{
    Task Handle(object recipientId, TCommand command);
}

public sealed class Plumber(IServiceProvider services) : IPlumberInstance, ICommandBus
{
    public async Task AppendEvent(object evt, object id)
    {
        foreach (var handler in services.GetServices<IEventHandler>())
            await handler.Handle(id, evt);
    }

    public Task SendAsync(object recipientId, object command)
    {
        var handlerType = typeof(ICommandHandler<>).MakeGenericType(command.GetType());
        var handler = services.GetService(handlerType)
            ?? throw new InvalidOperationException($"No handler registered for {command.GetType().Name}");
        try
        {
            return (Task)handlerType.GetMethod(nameof(ICommandHandler<object>.Handle))!.Invoke(handler, [recipientId, command])!;
        }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            return Task.FromException(e.InnerException);
        }
    }
}

public static class PlumberServiceCollectionExtensions
{
    public static IServiceCollection AddPlumber(this IServiceCollection services)
    {
        services.AddSingleton<Plumber>();
        services.AddSingleton<IPlumberInstance>(sp => sp.GetRequiredService<Plumber>());
        services.AddSingleton<ICommandBus>(sp => sp.GetRequiredService<Plumber>());
        return services;
    }
}
