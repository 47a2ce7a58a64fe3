/*
 * Contract for checking that Lerna is present and running bootstrap.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

public interface ILernaCommandExecutor
{
    Task<bool> IsInstalled();
    Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag);
}
