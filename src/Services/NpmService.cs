/*
 * Forwards each npm operation to INpmCommandExecutor, with the executable name fixed as "npm".
 * Only GeneratePackageLockFile and RunInstallCommand are virtual; NpmPartialResultFallbackService
 * overrides them to check the registry first and may switch to the no-registry commands. The other
 * three calls behave the same in both classes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Services;

/// <summary>
/// The standard path: every npm command runs with the npm on PATH and the configured registry.
/// </summary>
public class NpmService : INpmService
{
    protected const string NpmPath = "npm";
    protected readonly INpmCommandExecutor NpmCommandExecutor;

    public NpmService(INpmCommandExecutor npmCommandExecutor)
    {
        NpmCommandExecutor = npmCommandExecutor;
    }

    public async Task<bool> IsInstalled()
    {
        // Node is checked first, and && skips the npm check when node is missing.
        return await NpmCommandExecutor.IsNodeInstalled() && await NpmCommandExecutor.IsNpmInstalled(NpmPath);
    }

    public Task<bool> GetPackageLockConfigValue(string workingDirectory)
    {
        return NpmCommandExecutor.GetPackageLockConfigValue(NpmPath, workingDirectory);
    }

    public virtual Task GeneratePackageLockFile(string workingDirectory, string configFilePath = null)
    {
        return NpmCommandExecutor.GeneratePackageLockFile(NpmPath, workingDirectory, configFilePath);
    }

    public virtual Task RunInstallCommand(string workingDirectory, string configFilePath = null)
    {
        return NpmCommandExecutor.RunInstallCommand(NpmPath, workingDirectory, configFilePath);
    }

    public Task<NpmListResult> GenerateDependencyTree(string workingDirectory, ICollection<string>? workspaces)
    {
        return NpmCommandExecutor.GenerateDependencyTree(NpmPath, workingDirectory, workspaces);
    }
}
