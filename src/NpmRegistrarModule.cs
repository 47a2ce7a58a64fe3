/*
 * Registers this module's types with Autofac, each made anew per resolve: every type in
 * AssemblyAnchor's assembly is bound to its interfaces. The two npm services are also keyed as
 * INpmService by class name. NpmDependencyResolver is named by its class name, the same name
 * NpmResolutionConfiguration and NpmResolveOptions carry.
 */
using Autofac;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<NpmService>()
            .AsImplementedInterfaces()
            .InstancePerDependency()
            .Keyed<INpmService>(nameof(NpmService));
        builder.RegisterType<NpmPartialResultFallbackService>()
            .AsImplementedInterfaces()
            .InstancePerDependency()
            .Keyed<INpmService>(nameof(NpmPartialResultFallbackService));
        builder.RegisterType<NpmDependencyResolver>()
            .Named<IDependencyResolver>(nameof(NpmDependencyResolver));
    }
}
