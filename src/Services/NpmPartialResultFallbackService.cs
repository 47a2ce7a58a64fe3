using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

/// <summary>
/// The fallback run for partial results: when the configured registry does not answer, the lock
/// file and the install go to the public registry instead.
/// </summary>
public sealed class NpmPartialResultFallbackService : NpmService
{
    public NpmPartialResultFallbackService(INpmCommandExecutor npmCommandExecutor) : base(npmCommandExecutor)
    {
    }

    public override async Task GeneratePackageLockFile(string workingDirectory, string configFilePath = null)
    {
        if (await NpmCommandExecutor.IsRegistryUnreachable(workingDirectory))
        {
            await NpmCommandExecutor.GeneratePackageLockFileWithoutRegistry(NpmPath, workingDirectory, configFilePath);
            return;
        }

        await base.GeneratePackageLockFile(workingDirectory, configFilePath);
    }

    public override async Task RunInstallCommand(string workingDirectory, string configFilePath = null)
    {
        if (await NpmCommandExecutor.IsRegistryUnreachable(workingDirectory))
        {
            await NpmCommandExecutor.RunInstallCommandWithoutRegistry(NpmPath, workingDirectory, configFilePath);
            return;
        }

        await base.RunInstallCommand(workingDirectory, configFilePath);
    }
}
