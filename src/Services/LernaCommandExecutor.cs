/*
 * Runs Lerna through the shared command executor. One call checks that "lerna -v" succeeds. The
 * other runs "lerna bootstrap" in a given directory, optionally with --hoist, followed by any
 * extra Lerna arguments from the scan settings.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using System;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

public sealed class LernaCommandExecutor : ILernaCommandExecutor
{
    private const string LernaPath = "lerna";
    private readonly ICommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;

    public LernaCommandExecutor(ICommandExecutor commandExecutor, IScanArgumentsProvider scanArgumentsProvider)
    {
        _commandExecutor = commandExecutor;
        // Scan arguments are read once here and reused for every bootstrap.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public Task<bool> IsInstalled()
    {
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest("lerna -v"));
    }

    public async Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag)
    {
        // With no Lerna entry the value is null, and the interpolation leaves the command followed
        // by a single space.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Lerna, out string additionalArguments);
        string command = useHoistFlag ? "lerna bootstrap --hoist" : "lerna bootstrap";
        string installCommand = $"{command} {additionalArguments}";

        CommandResult processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
        // Exit codes 0 and -1 both pass; any other code throws with the full command, stderr and
        // stdout.
        if(processOutput.ExitCode != 0 && processOutput.ExitCode != -1)
        {
            throw new InstallDependenciesFailureException($"Could not bootstrap lerna project with command `{installCommand}`", ResolvingModuleType.Npm, installCommand, processOutput.Error, processOutput.Output);
        }
    }
}
