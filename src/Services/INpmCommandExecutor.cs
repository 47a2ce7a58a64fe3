/*
 * Contract for the npm command-line steps a resolver needs: checking for node and npm, reading the
 * package-lock config value, generating the lock file, installing, and listing the dependency tree
 * as an NpmListResult. The WithoutRegistry variants and IsRegistryUnreachable back the registry
 * switch in NpmPartialResultFallbackService.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmCommandExecutor
{
    Task<bool> IsNodeInstalled();
    Task<bool> IsNpmInstalled(string npmPath);
    Task<bool> IsNpm6Installed(string npmPath = "npm");
    Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath);
    Task GeneratePackageLockFile(string npmPath, string dirPath, string configFilePath = null);
    Task GeneratePackageLockFileWithoutRegistry(string npmPath, string dirPath, string configFilePath = null);
    Task RunInstallCommand(string npmPath, string dirPath, string configFilePath = null);
    Task RunInstallCommandWithoutRegistry(string npmPath, string dirPath, string configFilePath = null);
    /// <summary>
    /// A null workspaces collection is allowed.
    /// </summary>
    Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath, ICollection<string>? workspaces);
    Task<bool> IsRegistryUnreachable(string dirPath);
}
