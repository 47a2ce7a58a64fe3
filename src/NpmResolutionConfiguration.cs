/*
 * Describes npm scanning: the manifest and lock file names it matches, the Npm dependency type,
 * and the resolver name that NpmDependencyResolver is registered under.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("package.json, package-lock.json, npm-shrinkwrap.json");
    public DependencyType DependencyType => DependencyType.Npm;
    public string DependencyResolver => nameof(NpmDependencyResolver);
}
