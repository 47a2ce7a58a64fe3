// Stand-in for the host scanner's own container setup: registers what the host hands to a plug-in module before loading it.
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using RestSharp;

namespace Peldera.SourceResolver;

public sealed class HostModule : Module
{
    private readonly ScanArguments _scanArguments;

    public HostModule(ScanArguments scanArguments)
    {
        _scanArguments = scanArguments;
    }

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterInstance(new ScanArgumentsProvider(_scanArguments)).As<IScanArgumentsProvider>();
        builder.RegisterType<ConsoleLogger>().As<IExtendedLogger>().SingleInstance();
        builder.RegisterType<CommandExecutor>().As<ICommandExecutor>();
        builder.RegisterType<FileSystem>().As<IFileSystem>();
        builder.RegisterType<JsonFileParser>().As<IJsonFileParser>();
        builder.RegisterType<ConfigurationFileProvider>().As<IConfigurationFileProvider>();
        builder.RegisterType<DependencyResolutionService>().As<IDependencyResolutionService>();
        builder.Register(_ => new RestClient()).As<IRestClient>();
    }
}
