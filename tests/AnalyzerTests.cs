/*
 * Checks the plan the resolve-options analyzer builds from a folder's file list. Each test writes
 * package.json files into a temporary folder and asks Plan for the per-file resolve options and
 * the set of ignored files. The cases are a workspaces root, a hoisted lerna root beside a
 * similarly named sibling folder, and a malformed manifest.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Xunit;

namespace Peldera.SourceResolver.Npm.Tests;

public class AnalyzerTests
{
    /// <summary>
    /// The container is disposed only after the awaited plan returns, so the analyzer never runs
    /// against a disposed container; each call builds a fresh one.
    /// </summary>
    private static async Task<DependencyResolutionConfiguration> Plan(TempFolder folder, ScanArguments scanArguments)
    {
        using IContainer container = TestHost.Build(scanArguments);
        return await TestHost.Plan(container, folder, scanArguments);
    }

    [Fact]
    public async Task WorkspacesRootGetsAnEntryForEachChildAndIgnoresThemAsStandaloneFiles()
    {
        using TempFolder folder = new TempFolder()
            .Write("package.json", """{"workspaces": ["a", "b"]}""")
            .Write("a/package.json", "{}")
            .Write("b/package.json", "{}");

        DependencyResolutionConfiguration plan = await Plan(folder, new ScanArguments());

        // Both sides are sorted because the key order of the plan is not part of the contract; the
        // root keeps its own entry next to the two children.
        Assert.Equal(new[] { "package.json", "a/package.json", "b/package.json" }.OrderBy(f => f), plan.FileResolveConfigurations.Keys.OrderBy(f => f));
        // The children are resolved through the root, so they are also listed as files not to
        // resolve on their own.
        Assert.Equal(new[] { "a/package.json", "b/package.json" }, plan.IgnoreFiles.OrderBy(f => f));
        NpmResolveOptions child = (NpmResolveOptions)plan.FileResolveConfigurations["a/package.json"];
        // A workspace child carries no install, lerna or hoist flag, only the root's workspace
        // list.
        Assert.False(child.InstallDependencies || child.UseLerna || child.LernaHoist);
        Assert.Equal(new[] { "a", "b" }, child.Workspaces);
    }

    [Fact]
    public async Task HoistedLernaRootFoldsItsPackagesIntoTheRootButNotASiblingFolder()
    {
        using TempFolder folder = new TempFolder()
            .Write("repo/lerna.json", "{}")
            .Write("repo/package.json", "{}")
            .Write("repo/packages/x/package.json", "{}")
            .Write("repo-tools/package.json", "{}");

        // The hoist flag makes the folder holding lerna.json a hoisted lerna root.
        DependencyResolutionConfiguration plan = await Plan(folder, new ScanArguments { ShouldUseHoistFlagWhenUseLerna = true });

        NpmResolveOptions root = (NpmResolveOptions)plan.FileResolveConfigurations["repo/package.json"];
        Assert.True(root.UseLerna && root.LernaHoist);
        // Ordinal order puts '-' (0x2D) before '/' (0x2F), so repo-tools sorts first; the sibling
        // keeps its own entry although its name starts with repo.
        Assert.Equal(new[] { "repo-tools/package.json", "repo/package.json" }, plan.FileResolveConfigurations.Keys.OrderBy(f => f, StringComparer.Ordinal));
        // Only the package under the lerna root is folded into it and ignored.
        Assert.Equal(new[] { "repo/packages/x/package.json" }, plan.IgnoreFiles);
    }

    [Fact]
    public async Task MalformedPackageJsonIsSkippedAndTheOthersKept()
    {
        using TempFolder folder = new TempFolder()
            .Write("bad/package.json", """{"dependencies": {""")
            .Write("good/package.json", "{}");

        DependencyResolutionConfiguration plan = await Plan(folder, new ScanArguments());

        // The unparsable manifest yields neither an entry nor an exception, and Assert.Single
        // fails if the good one is dropped too.
        Assert.Equal("good/package.json", Assert.Single(plan.FileResolveConfigurations).Key);
    }
}
