/*
 * Feeds the npm command executor scripted answers for the two lock-only listings, npm 6 commands
 * and failing installs, and runs one full new-tree scan. The checks are how the dev listing is
 * merged into the prod one, how a workspace path picks its part of the tree, how the npm path is
 * used as given, how install errors name unreachable hosts, and how repeated nodes are merged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Xunit;

namespace Peldera.SourceResolver.Npm.Tests;

/// <summary>
/// The rules the jobs rest on, fed with answers the real npm would give in such a project.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// The dev listing includes dev dependencies and the prod listing omits them; answers are
    /// matched to these commands by prefix.
    /// </summary>
    private const string DevTree = "npm ls --package-lock-only --legacy-peer-deps --json --all --include dev";
    private const string ProdTree = "npm ls --package-lock-only --legacy-peer-deps --json --all --omit dev";

    /// <summary>
    /// A key that prefixes the command picks the answer; commands with no matching key go to the
    /// real npm.
    /// </summary>
    private static ScriptedCommandExecutor Npm(IDictionary<string, (int ExitCode, string Output, string Error)> answers) => new(request =>
    {
        string key = answers.Keys.FirstOrDefault(request.Command.StartsWith);
        return key == null ? null : ScriptedCommandExecutor.Answer(answers[key].ExitCode, answers[key].Output, answers[key].Error);
    });

    /// <summary>
    /// Each call builds a fresh container and takes the npm command executor from it.
    /// </summary>
    private static INpmCommandExecutor NpmCommandExecutor(ScriptedCommandExecutor executor) =>
        TestHost.Build(new ScanArguments(), executor).Resolve<INpmCommandExecutor>();

    /// <summary>
    /// Both listings succeed with the given output, and the tree is asked for dirPath with the
    /// optional workspace list.
    /// </summary>
    private static Task<NpmListResult> Tree(string devOutput, string prodOutput, string dirPath, ICollection<string>? workspaces = null) =>
        NpmCommandExecutor(Npm(new Dictionary<string, (int, string, string)> { [DevTree] = (0, devOutput, ""), [ProdTree] = (0, prodOutput, "") }))
            .GenerateDependencyTree("npm", dirPath, workspaces);

    [Fact]
    public async Task DevOnlyEntriesAreAddedToTheProdTreeAsDev()
    {
        const string dev = """{"dependencies": {"a": {"version": "1.0.0"}, "b": {"version": "2.0.0"}}}""";

        NpmListResult merged = await Tree(dev, """{"dependencies": {"a": {"version": "1.0.0"}}}""", Path.GetTempPath());
        // With an empty prod listing, every dev entry still ends up in the tree.
        NpmListResult devOnly = await Tree(dev, "{}", Path.GetTempPath());

        // a is in both listings and stays prod; b is only in the dev listing and is added with Dev
        // set.
        Assert.False(merged.Dependencies["a"].Dev);
        Assert.True(merged.Dependencies["b"].Dev);
        Assert.Equal(new[] { "a", "b" }, devOnly.Dependencies.Keys.OrderBy(k => k));
    }

    [Fact]
    public async Task WorkspaceTreeIsRewrittenForChildAndRoot()
    {
        const string tree = """{"dependencies": {"a": {"version": "1.0.0", "dependencies": {"x": {"version": "1.0.0"}}}, "b": {"version": "1.0.0"}, "z": {"version": "1.0.0"}}}""";
        string[] workspaces = { "a", "b" };

        // Folder a is a workspace, so its nested dependencies become its tree (only x); folder
        // root is not, so workspaces a and b drop out and only z is left; workspace b has nothing
        // nested, so its tree is empty.
        NpmListResult child = await Tree(tree, tree, Path.Combine(Path.GetTempPath(), "a"), workspaces);
        NpmListResult root = await Tree(tree, tree, Path.Combine(Path.GetTempPath(), "root"), workspaces);
        NpmListResult childWithoutDependencies = await Tree(tree, tree, Path.Combine(Path.GetTempPath(), "b"), workspaces);

        Assert.Equal("x", Assert.Single(child.Dependencies).Key);
        Assert.Equal("z", Assert.Single(root.Dependencies).Key);
        Assert.Empty(childWithoutDependencies.Dependencies);
    }

    [Fact]
    public async Task VersionAndConfigAreReadFromTheGivenNpmAsPrinted()
    {
        ScriptedCommandExecutor executor = Npm(new Dictionary<string, (int, string, string)>
        {
            // Commands begin with the npm path exactly as given.
            ["/opt/npm6/npm --version"] = (0, "6.14.18", ""),
            ["/opt/npm6/npm ls"] = (0, "{}", ""),
            ["/opt/npm6/npm config get package-lock"] = (0, "true\n", "")
        });
        INpmCommandExecutor npm = NpmCommandExecutor(executor);

        await npm.GenerateDependencyTree("/opt/npm6/npm", Path.GetTempPath(), null);

        // For version 6 the listing uses the --prod and --package-lock form rather than the
        // lock-only form.
        Assert.Contains(executor.Requests, r => r.Command == "/opt/npm6/npm ls --prod --all --json --package-lock");
        // The printed value with its trailing newline still reads as true.
        Assert.True(await npm.GetPackageLockConfigValue("/opt/npm6/npm", Path.GetTempPath()));
    }

    [Theory]
    [InlineData("fatal: unable to look up git.corp.test (port 9418) (Name or service not known)", "Can't access host: git.corp.test")]
    [InlineData("npm error request to https://npm.corp.test/pkg failed, reason: getaddrinfo ENOTFOUND", "Can't access host: https://npm.corp.test/pkg")]
    [InlineData("npm error code ERESOLVE", null)]
    public async Task LockFileErrorsNameTheInaccessibleHosts(string error, string? hostMessage)
    {
        // The install fails with each error text: a git host lookup names the host alone, a failed
        // registry request names the full URL, and any other error becomes
        // InstallDependenciesFailureException.
        INpmCommandExecutor npm = NpmCommandExecutor(Npm(new Dictionary<string, (int, string, string)> { ["npm install --package-lock-only"] = (1, "", error) }));

        Exception exception = await Record.ExceptionAsync(() => npm.GeneratePackageLockFile("npm", Path.GetTempPath()));

        if (hostMessage == null)
        {
            Assert.IsType<InstallDependenciesFailureException>(exception);
            return;
        }

        Assert.Contains(hostMessage, Assert.IsType<PrivateArtifactoryInaccessibleException>(exception).Message);
    }

    [Fact]
    public async Task RepeatedNameAndVersionMergeIntoOneNodeWhereDirectAndProductionWin()
    {
        using TempFolder folder = new TempFolder().Write("package.json", "{}").Write("package-lock.json", "{}");
        ScriptedCommandExecutor executor = Npm(new Dictionary<string, (int, string, string)>
        {
            // c is at the top level and under both a and b in the dev listing, but only under a in
            // the prod listing.
            [DevTree] = (0, """{"dependencies": {"a": {"version": "1.0.0", "dependencies": {"c": {"version": "1.0.0"}}}, "b": {"version": "1.0.0", "dependencies": {"c": {"version": "1.0.0"}}}, "c": {"version": "1.0.0"}}}""", ""),
            [ProdTree] = (0, """{"dependencies": {"a": {"version": "1.0.0", "dependencies": {"c": {"version": "1.0.0"}}}}}""", "")
        });

        DependencyResolutionResult result = Assert.Single(await TestHost.Scan(folder, new ScanArguments { ShouldUseNewTreeStructure = true }, executor));

        // The three c occurrences merge into one node: direct from its top-level entry, and
        // production from its place under a in the prod listing.
        Assert.True(Assert.Single(result.Dependencies, d => d.Name == "c") is { IsDirect: true, IsDevelopment: false });
        // Both parents point at that single node by name and version.
        Assert.All(result.Dependencies.Where(d => d.Name is "a" or "b"), d => Assert.Contains(new ChildDependencyId("c", "1.0.0"), ((ResolvedDependencyV2)d).Children));
    }
}
