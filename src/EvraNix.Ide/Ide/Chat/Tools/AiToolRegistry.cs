/*
 * Collects the AI tools. Each AiToolPack added by AddIaiTool names a class whose public instance
 * methods marked [Description] become AIFunctions bound to that class's singleton. The list is
 * built once, when the registry is constructed.
 */
using System.ComponentModel;
using System.Reflection;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace EvraNix.Ide.Chat.Tools;

/// <summary>A registered tool pack: a class whose public methods marked [Description] are AI tools.</summary>
public sealed record AiToolPack(Type Type);

public sealed class AiToolRegistry(IServiceProvider services, IEnumerable<AiToolPack> packs)
{
    /// <summary>
    /// DeclaredOnly takes only methods declared on the pack type itself and skips inherited ones.
    /// </summary>
    public IReadOnlyList<AIFunction> Functions { get; } = packs
        .SelectMany(pack => pack.Type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(m => m.GetCustomAttribute<DescriptionAttribute>() != null)
            .Select(m => AIFunctionFactory.Create(m, services.GetRequiredService(pack.Type))))
        .ToList();

    public IEnumerable<AIFunction> GetFunctionMetadata() => Functions;
}

public static class AiToolServiceCollectionExtensions
{
    public static IServiceCollection AddIaiTool<T>(this IServiceCollection services) where T : class
    {
        services.AddSingleton<T>();
        services.AddSingleton(new AiToolPack(typeof(T)));
        return services;
    }
}
