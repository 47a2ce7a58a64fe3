/*
 * The npm operations a resolver calls with only a working directory; the implementation chooses
 * the npm executable and whether the configured registry is used.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmService
{
    Task<bool> IsInstalled();
    Task<bool> GetPackageLockConfigValue(string workingDirectory);
    Task GeneratePackageLockFile(string workingDirectory, string configFilePath = null);
    Task RunInstallCommand(string workingDirectory, string configFilePath = null);
    Task<NpmListResult> GenerateDependencyTree(string workingDirectory, ICollection<string>? workspaces);
}
