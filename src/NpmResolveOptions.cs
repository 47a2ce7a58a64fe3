/*
 * Immutable options for one package.json, built by NpmResolveOptionsAnalyzer. The base constructor
 * fixes the Npm type and the NpmDependencyResolver name, so only the install, Lerna, config-file
 * and workspace settings vary.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmResolveOptions : ResolveOptions
{
    public bool InstallDependencies { get; }
    public bool UseLerna { get; }
    /// <summary>
    /// The analyzer sets this only when UseLerna is also true and the scan arguments ask for
    /// hoisting.
    /// </summary>
    public bool LernaHoist { get; }
    public string? ConfigFileFullPath { get; }
    public ICollection<string>? Workspaces { get; }

    public NpmResolveOptions(
        bool installDependencies,
        bool useLerna,
        bool lernaHoist,
        string configFileFullPath = null,
        ICollection<string>? workspaces = null)
        : base(DependencyType.Npm, nameof(NpmDependencyResolver))
    {
        InstallDependencies = installDependencies;
        UseLerna = useLerna;
        LernaHoist = lernaHoist;
        ConfigFileFullPath = configFileFullPath;
        Workspaces = workspaces;
    }
}
