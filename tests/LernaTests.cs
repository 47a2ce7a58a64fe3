/*
 * Runs full scans of a lerna project against a scripted executor that plays npm 6 and lerna. The
 * two cases check where the hoisted bootstrap runs when no lock file exists, and that a missing
 * lerna is reported as such even with partial results enabled.
 */
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Xunit;

namespace Peldera.SourceResolver.Npm.Tests;

/// <summary>
/// npm 6 and lerna are not on this machine: the executor answers their command lines.
/// </summary>
public class LernaTests
{
    /// <summary>
    /// Whole command lines are matched, except bootstrap, which matches by prefix so any trailing
    /// flags or spaces still hit; a null answer hands the command to the real executor. Exit code
    /// 127 with a not-found message plays a shell that cannot find lerna.
    /// </summary>
    private static ScriptedCommandExecutor Npm6(bool lernaInstalled) => new(request => request.Command switch
    {
        "npm --version" => ScriptedCommandExecutor.Answer(0, "6.14.18"),
        "lerna -v" => lernaInstalled ? ScriptedCommandExecutor.Answer(0, "6.6.2") : ScriptedCommandExecutor.Answer(127, "", "sh: 1: lerna: not found"),
        _ when request.Command.StartsWith("lerna bootstrap") => ScriptedCommandExecutor.Answer(0, "lerna success"),
        "npm ls --prod --all --json --package-lock" => ScriptedCommandExecutor.Answer(0, """{"dependencies": {"is-number": {"version": "7.0.0"}}}"""),
        "npm ls --dev --all --json --package-lock" => ScriptedCommandExecutor.Answer(0, "{}"),
        _ => null
    });

    /// <summary>
    /// No lock file is written, which the bootstrap case relies on.
    /// </summary>
    private static TempFolder LernaProject() => new TempFolder()
        .Write("lerna.json", "{}")
        .Write("package.json", """{"dependencies": {"is-number": "7.0.0"}}""")
        .Write("packages/x/package.json", "{}");

    [Fact]
    public async Task HoistedBootstrapRunsInThePackageFolderWhenNoLockExists()
    {
        using TempFolder folder = LernaProject();
        ScriptedCommandExecutor executor = Npm6(lernaInstalled: true);

        DependencyResolutionResult result = Assert.Single(await TestHost.Scan(folder, new ScanArguments { ShouldUseHoistFlagWhenUseLerna = true }, executor));

        Assert.Equal(DependencyResolverStatus.Ok, result.Status);
        // Exactly one bootstrap call must have been recorded.
        CommandRequest bootstrap = Assert.Single(executor.Requests, r => r.Command.StartsWith("lerna bootstrap"));
        // Trim drops extra spaces around the flag; the working directory must be the scanned
        // folder itself.
        Assert.Equal(("lerna bootstrap --hoist", folder.Path), (bootstrap.Command.Trim(), bootstrap.WorkingDirectory));
        // The single dependency comes from the scripted prod listing, since the dev listing is
        // empty.
        Assert.Equal("is-number", Assert.Single(result.Dependencies).Name);
    }

    [Fact]
    public async Task MissingLernaIsReportedWithoutFallback()
    {
        using TempFolder folder = LernaProject();

        // Partial results are allowed here, yet the status must still be LernaNotInstalled.
        DependencyResolutionResult result = Assert.Single(await TestHost.Scan(folder, new ScanArguments { ShouldUseHoistFlagWhenUseLerna = true, ShouldResolvePartialResults = true }, Npm6(lernaInstalled: false)));

        Assert.Equal(DependencyResolverStatus.LernaNotInstalled, result.Status);
        // No potential private packages are collected, so no fallback resolution ran.
        Assert.Empty(result.PotentialPrivatePackages);
    }
}
