/*
 * Checks that the container, built the way the tests build it, gives the npm resolver under the
 * name the default npm configuration carries, and both npm services under keys equal to their
 * class names.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Xunit;

namespace Peldera.SourceResolver.Npm.Tests;

public class WiringTests
{
    [Fact]
    public void ResolverNamedByConfigurationResolvesWithBothKeyedServices()
    {
        using IContainer container = TestHost.Build(new ScanArguments());

        Assert.IsType<NpmDependencyResolver>(container.ResolveNamed<IDependencyResolver>(new NpmResolutionConfiguration().DependencyResolver));
        Assert.IsType<NpmService>(container.ResolveKeyed<INpmService>(nameof(NpmService)));
        Assert.IsType<NpmPartialResultFallbackService>(container.ResolveKeyed<INpmService>(nameof(NpmPartialResultFallbackService)));
    }
}
