using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Npm.Tests;

/// <summary>
/// Builds the container as the host does (the host module, then the npm module) and scans a folder
/// as the example program does.
/// </summary>
public static class TestHost
{
    public static IContainer Build(ScanArguments scanArguments, ICommandExecutor? commandExecutor = null)
    {
        ContainerBuilder builder = new();
        builder.RegisterModule(new HostModule(scanArguments));
        builder.RegisterModule<NpmRegistrarModule>();
        if (commandExecutor != null)
        {
            builder.RegisterInstance(commandExecutor).As<ICommandExecutor>();
        }

        return builder.Build();
    }

    public static async Task<List<DependencyResolutionResult>> Scan(TempFolder folder, ScanArguments scanArguments, ICommandExecutor? commandExecutor = null)
    {
        using IContainer container = Build(scanArguments, commandExecutor);
        DependencyResolutionConfiguration plan = await Plan(container, folder, scanArguments);
        List<DependencyResolutionResult> results = new();
        using IScanMetadataCollectionScope scope = new ScanMetadataCollectionScope("test");
        foreach ((string file, ResolveOptions options) in plan.FileResolveConfigurations)
        {
            IDependencyResolver resolver = container.ResolveNamed<IDependencyResolver>(options.DependencyResolver);
            results.AddRange(scanArguments.ShouldUseNewTreeStructure
                ? await resolver.ResolveDependenciesNewTree(scope, options, folder.Path, file)
                : await resolver.ResolveDependencies(folder.Path, file, options, scope));
        }

        return results;
    }

    public static Task<DependencyResolutionConfiguration> Plan(IContainer container, TempFolder folder, ScanArguments scanArguments)
    {
        List<string> files = Directory.EnumerateFiles(folder.Path, "*", SearchOption.AllDirectories)
            .Select(file => System.IO.Path.GetRelativePath(folder.Path, file))
            .ToList();
        return container.Resolve<IResolveOptionsAnalyzer>().GenerateResolveOptions(files, folder.Path, scanArguments);
    }

    /// <summary>
    /// Scan arguments for runs that must fail fast: no retries, and an empty cache so that npm asks
    /// the registry.
    /// </summary>
    public static ScanArguments FailFast(TempFolder cache) => new()
    {
        AdditionalScanArguments = { [DependencyType.Npm] = $"--fetch-retries=0 --cache \"{cache.Path}\"" }
    };
}

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The name holds a space, so every command line that names a file in it must quote the path.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("npm module-").FullName;

    public TempFolder Write(string relativePath, string content)
    {
        string fullPath = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, content);
        return this;
    }

    public string Read(string relativePath) => File.ReadAllText(System.IO.Path.Combine(Path, relativePath));

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>
/// Answers the command lines this machine cannot give (npm 6, lerna, a missing npm) and hands every
/// other one to the real CommandExecutor.
/// </summary>
public sealed class ScriptedCommandExecutor : ICommandExecutor
{
    private readonly CommandExecutor _commandExecutor = new();
    private readonly Func<CommandRequest, CommandResult?> _answer;

    public List<CommandRequest> Requests { get; } = new();

    public ScriptedCommandExecutor(Func<CommandRequest, CommandResult?> answer)
    {
        _answer = answer;
    }

    public static CommandResult Answer(int exitCode, string output, string error = "") => new() { ExitCode = exitCode, Output = output, Error = error };

    public Task<CommandResult> ExecuteCommand(CommandRequest request)
    {
        Requests.Add(request);
        CommandResult? answer = _answer(request);
        return answer != null ? Task.FromResult(answer) : _commandExecutor.ExecuteCommand(request);
    }

    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request) => (await ExecuteCommand(request)).ExitCode == 0;
}
