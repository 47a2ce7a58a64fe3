// Stand-in for the host scanner's dependency resolution service: collects what a resolver reports for one file.
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

public sealed class DependencyResolutionService : IDependencyResolutionService
{
    private readonly List<ResolvedDependency> _dependencies = new();
    private readonly Dictionary<ResolvedDependency, List<ResolvedDependency>> _children = new();
    private readonly List<Package> _potentialPrivatePackages = new();
    private readonly List<Package> _potentialPrivateDevPackages = new();
    private string _packageManagerFile;
    private ResolvingModuleType _resolvingModuleType;
    private DependencyResolverStatus _status;
    private string _message;

    public void ResetDependencyResolution()
    {
        _dependencies.Clear();
        _children.Clear();
        _potentialPrivatePackages.Clear();
        _potentialPrivateDevPackages.Clear();
        _packageManagerFile = null;
        _resolvingModuleType = default;
        _status = default;
        _message = null;
    }

    public void SetPackageManagerFile(string packageManagerFile) => _packageManagerFile = packageManagerFile;

    public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType) => _resolvingModuleType = resolvingModuleType;

    public void SetDependencyResolverStatus(DependencyResolverStatus status) => _status = status;

    public DependencyResolverStatus GetDependencyResolverStatus() => _status;

    public void SetMessage(string message) => _message = message;

    public void AddDependency(ResolvedDependency dependency)
    {
        if (_children.TryAdd(dependency, new List<ResolvedDependency>()))
        {
            _dependencies.Add(dependency);
        }
    }

    public void AddChildDependency(ResolvedDependency parent, ResolvedDependency child)
    {
        AddDependency(parent);
        AddDependency(child);
        if (!_children[parent].Contains(child))
        {
            _children[parent].Add(child);
        }
    }

    public bool HasDependencies() => _dependencies.Count > 0;

    public void AddPotentialPrivatePackage(IEnumerable<Package> generalPackages, IEnumerable<Package> devPackages)
    {
        _potentialPrivatePackages.AddRange(generalPackages ?? Enumerable.Empty<Package>());
        _potentialPrivateDevPackages.AddRange(devPackages ?? Enumerable.Empty<Package>());
    }

    /// <summary>The flat list of nodes, each with the ids of its children.</summary>
    public IEnumerable<DependencyResolutionResult> EndDependencyResolution(string packageManagerVersion = null, string runtimeVersion = null)
    {
        return new[] { CreateResult(_dependencies.ToList()) };
    }

    /// <summary>The direct dependencies as roots, each node's children nested under it.</summary>
    public IEnumerable<DependencyResolutionResult> EndDependencyResolutionOldTree(string packageManagerVersion = null, string runtimeVersion = null)
    {
        return new[] { CreateResult(_dependencies.Where(d => d.IsDirect).Select(d => Nest(d, new HashSet<ResolvedDependency>())).ToList()) };
    }

    private ResolvedDependency Nest(ResolvedDependency node, HashSet<ResolvedDependency> ancestors)
    {
        ResolvedDependency copy = new(node.Name, node.Version, node.IsDirect, node.IsDevelopment, node.ResolvingModuleType, node.IsOptional, node.IsPeer, node.AdditionalData);
        ancestors.Add(node);
        copy.Dependencies.AddRange(_children[node].Where(child => !ancestors.Contains(child)).Select(child => Nest(child, ancestors)));
        ancestors.Remove(node);
        return copy;
    }

    private DependencyResolutionResult CreateResult(IReadOnlyList<ResolvedDependency> dependencies) => new()
    {
        PackageManagerFile = _packageManagerFile,
        ResolvingModuleType = _resolvingModuleType,
        Status = _status,
        Message = _message,
        Dependencies = dependencies,
        PotentialPrivatePackages = _potentialPrivatePackages.ToList(),
        PotentialPrivateDevPackages = _potentialPrivateDevPackages.ToList()
    };
}
