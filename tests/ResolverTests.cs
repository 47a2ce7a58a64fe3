/*
 * Runs full scans with the real npm against the public npm registry, and for failure cases points
 * .npmrc or a proxy at hosts npm cannot use, or scripts npm's answers. The assertions cover the
 * old and new tree shapes, the partial-results fallback, .npmrc being restored after runs that
 * change it or throw, the removal of lines with unset environment variables, folders with only
 * yarn.lock being skipped and a missing npm being reported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using HttpProxy = Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Xunit;

namespace Peldera.SourceResolver.Npm.Tests;

/// <summary>
/// Resolves small package.json folders with the real npm against the npm registry.
/// </summary>
public class ResolverTests
{
    /// <summary>
    /// is-odd brings in is-number 6.0.0 transitively, which the first test asserts; has-flag is the
    /// only dev dependency.
    /// </summary>
    private const string PackageJson = """{"dependencies": {"is-odd": "3.0.1"}, "devDependencies": {"has-flag": "4.0.0"}}""";

    [Fact]
    public async Task ResolvesDirectDevAndTransitiveDependenciesAsOldAndNewTree()
    {
        using TempFolder folder = new TempFolder().Write("package.json", PackageJson);

        // The same folder is scanned twice; only the new-tree flag differs.
        DependencyResolutionResult oldTree = Assert.Single(await TestHost.Scan(folder, new ScanArguments()));
        DependencyResolutionResult newTree = Assert.Single(await TestHost.Scan(folder, new ScanArguments { ShouldUseNewTreeStructure = true }));

        Assert.Equal(DependencyResolverStatus.Ok, oldTree.Status);
        // The old tree holds only direct entries at its top level, with transitive ones nested
        // below them.
        Assert.Equal(new[] { "has-flag", "is-odd" }, oldTree.Dependencies.Select(d => d.Name).OrderBy(n => n));
        ResolvedDependency isOdd = oldTree.Dependencies.Single(d => d.Name == "is-odd");
        Assert.True(isOdd.IsDirect && !isOdd.IsDevelopment);
        Assert.True(oldTree.Dependencies.Single(d => d.Name == "has-flag") is { IsDirect: true, IsDevelopment: true });
        ResolvedDependency isNumber = Assert.Single(isOdd.Dependencies);
        Assert.Equal(("is-number", "6.0.0", false), (isNumber.Name, isNumber.Version, isNumber.IsDirect));

        Assert.Equal(DependencyResolverStatus.Ok, newTree.Status);
        // The new tree is flat, three entries with is-number included, and parents reference
        // children by name and version.
        Assert.Equal(3, newTree.Dependencies.Count);
        Assert.Contains(newTree.Dependencies, d => d is { Name: "is-number", IsDirect: false });
        Assert.Equal(new ChildDependencyId("is-number", "6.0.0"), Assert.Single(((ResolvedDependencyV2)newTree.Dependencies.Single(d => d.Name == "is-odd")).Children));
    }

    [Fact]
    public async Task UnreachableRegistryFallsBackToThePublicRegistryWithPartialResults()
    {
        using TempFolder cache = new();
        using TempFolder folder = new TempFolder()
            .Write("package.json", PackageJson)
            .Write(".npmrc", "registry=http://127.0.0.1:9/\n");
        // No retries and an empty cache force npm to ask the registry configured in .npmrc, so the
        // failure comes quickly.
        ScanArguments scanArguments = TestHost.FailFast(cache);
        scanArguments.ShouldResolvePartialResults = true;

        DependencyResolutionResult result = Assert.Single(await TestHost.Scan(folder, scanArguments));

        // The fallback still returns the dependencies and reports the manifest's packages as
        // potential private ones, prod and dev apart.
        Assert.Equal(DependencyResolverStatus.FailedWithPartialResults, result.Status);
        Assert.Contains(result.Dependencies, d => d.Name == "is-odd");
        Assert.Equal(new Package("is-odd", "3.0.1"), Assert.Single(result.PotentialPrivatePackages));
        Assert.Equal(new Package("has-flag", "4.0.0"), Assert.Single(result.PotentialPrivateDevPackages));
    }

    [Fact]
    public async Task ProxiesReachNpmAndNpmrcIsRestored()
    {
        // The blank line and the existing proxy line must come back byte for byte, which the last
        // assertion checks.
        const string npmrc = "fund=false\n\nproxy=http://old:1\n";
        using TempFolder cache = new();
        using TempFolder folder = new TempFolder()
            .Write("package.json", PackageJson)
            .Write(".npmrc", npmrc);
        ScanArguments scanArguments = TestHost.FailFast(cache);
        // With this proxy npm cannot reach the registry, so the error message names the registry
        // host.
        scanArguments.Proxies.Add(new HttpProxy { Protocol = "https", Host = "127.0.0.1", Port = 9 });

        DependencyResolutionResult result = Assert.Single(await TestHost.Scan(folder, scanArguments));

        Assert.Equal(DependencyResolverStatus.ErrorReturnedFromPackageManager, result.Status);
        Assert.Contains("Can't access host: https://registry.npmjs.org/", result.Message);
        // .npmrc must match its original text once the scan ends.
        Assert.Equal(npmrc, folder.Read(".npmrc"));
    }

    [Fact]
    public async Task NpmrcIsRestoredWhenTheFallbackThrows()
    {
        const string npmrc = "fund=false\n";
        using TempFolder folder = new TempFolder()
            .Write("package.json", """{"dependencies": {"is-odd": "3.0.1"}, "devDependencies": null}""")
            .Write(".npmrc", npmrc);
        ScanArguments scanArguments = new() { ShouldResolvePartialResults = true };
        scanArguments.Proxies.Add(new HttpProxy { Protocol = "https", Host = "127.0.0.1", Port = 9 });
        // Install and registry lookups both fail, so the partial-result fallback itself throws.
        ScriptedCommandExecutor executor = new(request => request.Command.StartsWith("npm install") || request.Command.StartsWith("npm config get registry")
            ? ScriptedCommandExecutor.Answer(1, "", "npm error code E404")
            : null);

        // Only that some exception escapes is checked; the point is that .npmrc is restored
        // despite it.
        Assert.NotNull(await Record.ExceptionAsync(() => TestHost.Scan(folder, scanArguments, executor)));
        Assert.Equal(npmrc, folder.Read(".npmrc"));
    }

    [Fact]
    public async Task UnsetEnvironmentVariableLineIsRemovedBeforeNpmRuns()
    {
        // The token line refers to an environment variable the test expects to be unset, which npm
        // rejects.
        const string npmrc = "fund=false\n//registry.npmjs.org/:_authToken=${NPM_MODULE_TEST_UNSET}\n";
        using TempFolder folder = new TempFolder()
            .Write("package.json", PackageJson)
            .Write(".npmrc", npmrc);
        List<string> npmrcAtInstall = new();
        ScriptedCommandExecutor executor = new(request =>
        {
            // Plays npm failing while .npmrc still holds an unexpanded ${...} reference; once the
            // line is gone, the real npm answers.
            if (request.Command.StartsWith("npm config get package-lock") && folder.Read(".npmrc").Contains("${"))
            {
                return ScriptedCommandExecutor.Answer(1, "", "npm ERR! Failed to replace env in config: ${NPM_MODULE_TEST_UNSET}");
            }

            if (request.Command.StartsWith("npm install"))
            {
                // Records .npmrc exactly as npm install sees it.
                npmrcAtInstall.Add(folder.Read(".npmrc"));
            }

            return null;
        });

        DependencyResolutionResult result = Assert.Single(await TestHost.Scan(folder, new ScanArguments { ShouldResolvePartialResults = true }, executor));

        Assert.Equal(DependencyResolverStatus.Ok, result.Status);
        // One install ran, and by then only the fund line was left.
        Assert.Equal("fund=false\n", Assert.Single(npmrcAtInstall));
        // The removed line is written back afterwards.
        Assert.Equal(npmrc, folder.Read(".npmrc"));
    }

    [Fact]
    public async Task FolderWithOnlyYarnLockIsSkipped()
    {
        using TempFolder folder = new TempFolder()
            .Write("package.json", PackageJson)
            .Write("yarn.lock", "");

        // A yarn.lock beside package.json makes the npm resolver skip the folder.
        Assert.Equal(DependencyResolverStatus.Skipped, Assert.Single(await TestHost.Scan(folder, new ScanArguments())).Status);
    }

    [Fact]
    public async Task MissingNpmIsReported()
    {
        using TempFolder folder = new TempFolder().Write("package.json", PackageJson);
        // Every npm command answers exit code 127 with a shell not-found message.
        ScriptedCommandExecutor executor = new(request => request.Command.StartsWith("npm ")
            ? ScriptedCommandExecutor.Answer(127, "", "sh: 1: npm: not found")
            : null);

        DependencyResolutionResult result = Assert.Single(await TestHost.Scan(folder, new ScanArguments { ShouldResolvePartialResults = true }, executor));

        Assert.Equal(DependencyResolverStatus.ErrorPackageManagerIsNotInstalled, result.Status);
    }
}
