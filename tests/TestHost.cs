using System;
using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Npm.Tests;

/// <summary>
/// Builds the container as the host does: the host module, then the npm module, then what a test
/// puts in place of a host service.
/// </summary>
public static class TestHost
{
    public static IContainer Build(ScanArguments scanArguments, Action<ContainerBuilder>? replace = null)
    {
        ContainerBuilder builder = new();
        builder.RegisterModule(new HostModule(scanArguments));
        builder.RegisterModule<NpmRegistrarModule>();
        replace?.Invoke(builder);
        return builder.Build();
    }
}
