using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Models;

/// <summary>
/// One package of the `npm ls --json` tree.
/// </summary>
public sealed class PackageLockDependency
{
    public string Version { get; set; }
    public string Resolved { get; set; }
    public bool Missing { get; set; }
    public bool Dev { get; set; }
    public Dictionary<string, PackageLockDependency> Dependencies { get; set; } = new();
}
