/*
 * Holds the assemblies passed to its constructor and exposes them unchanged as
 * AdditionalAssemblies.
 */
using System.Reflection;

namespace TalbeZa.Shared.Services;

public sealed class AppRouteOptions(params Assembly[] additionalAssemblies)
{
    public Assembly[] AdditionalAssemblies { get; } = additionalAssemblies;
}
