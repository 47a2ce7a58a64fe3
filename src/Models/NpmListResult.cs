using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Models;

/// <summary>
/// The output of `npm ls --json`.
/// </summary>
public sealed class NpmListResult
{
    public Dictionary<string, PackageLockDependency> Dependencies { get; set; } = new();
}
