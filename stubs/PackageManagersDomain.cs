// Stand-in for the host scanner's package-manager domain: the resolver contracts, result models, exceptions and parsing services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain
{
    public enum ResolvingModuleType
    {
        Npm,
        NpmModule
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    public interface IDependencyResolver
    {
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope);
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath);
    }

    public abstract class ResolveOptions
    {
        public DependencyType DependencyType { get; }
        public string DependencyResolver { get; }

        protected ResolveOptions(DependencyType dependencyType, string dependencyResolver)
        {
            DependencyType = dependencyType;
            DependencyResolver = dependencyResolver;
        }
    }

    public interface IResolveOptionsAnalyzer
    {
        Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments);
    }

    public sealed class DependencyResolutionConfiguration
    {
        /// <summary>Relative path of a manifest to the options it is resolved with.</summary>
        public Dictionary<string, ResolveOptions> FileResolveConfigurations { get; } = new();
        public List<string> IgnoreFiles { get; } = new();
    }

    public enum DependencyResolverStatus
    {
        Ok,
        Skipped,
        FailedWithPartialResults,
        ErrorPackageManagerIsNotInstalled,
        ErrorUnknownReasonFromPackageManager,
        ErrorReturnedFromPackageManager,
        LernaNotInstalled
    }

    public interface IDependencyResolutionService
    {
        void ResetDependencyResolution();
        void SetPackageManagerFile(string packageManagerFile);
        void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
        void SetDependencyResolverStatus(DependencyResolverStatus status);
        DependencyResolverStatus GetDependencyResolverStatus();
        void SetMessage(string message);
        void AddDependency(ResolvedDependency dependency);
        void AddChildDependency(ResolvedDependency parent, ResolvedDependency child);
        bool HasDependencies();
        void AddPotentialPrivatePackage(IEnumerable<Package> generalPackages, IEnumerable<Package> devPackages);
        IEnumerable<DependencyResolutionResult> EndDependencyResolution(string packageManagerVersion = null, string runtimeVersion = null);
        IEnumerable<DependencyResolutionResult> EndDependencyResolutionOldTree(string packageManagerVersion = null, string runtimeVersion = null);
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public sealed record Package(string Name, string Version);

    public sealed class ResolvedDependencyAdditionalData
    {
        public string ResolvedUrl { get; set; }
    }

    public class ResolvedDependency
    {
        public string Name { get; }
        public string Version { get; }
        public bool IsDirect { get; set; }
        public bool IsDevelopment { get; set; }
        public ResolvingModuleType ResolvingModuleType { get; }
        public bool IsOptional { get; }
        public bool IsPeer { get; }
        public ResolvedDependencyAdditionalData AdditionalData { get; }
        /// <summary>The nested children of the old tree.</summary>
        public List<ResolvedDependency> Dependencies { get; } = new();

        public ResolvedDependency(string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, bool isOptional, bool isPeer, ResolvedDependencyAdditionalData additionalData)
        {
            Name = name;
            Version = version;
            IsDirect = isDirect;
            IsDevelopment = isDevelopment;
            ResolvingModuleType = resolvingModuleType;
            IsOptional = isOptional;
            IsPeer = isPeer;
            AdditionalData = additionalData;
        }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public sealed record ResolvedDependencyId(Guid Value);

    public sealed record ChildDependencyId(string Name, string Version)
    {
        public override string ToString() => $"{Name}:{Version}";
    }

    public sealed class ResolvedDependencyV2 : ResolvedDependency
    {
        public ResolvedDependencyId Id { get; }
        public List<ChildDependencyId> Children { get; } = new();

        public ResolvedDependencyV2(Guid id, string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, bool isOptional, bool isPeer, ResolvedDependencyAdditionalData additionalData)
            : base(name, version, isDirect, isDevelopment, resolvingModuleType, isOptional, isPeer, additionalData)
        {
            Id = new ResolvedDependencyId(id);
        }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed class DependencyResolutionResult
    {
        public string PackageManagerFile { get; init; }
        public ResolvingModuleType ResolvingModuleType { get; init; }
        public DependencyResolverStatus Status { get; init; }
        public string Message { get; init; }
        public IReadOnlyList<ResolvedDependency> Dependencies { get; init; }
        public IReadOnlyList<Package> PotentialPrivatePackages { get; init; }
        public IReadOnlyList<Package> PotentialPrivateDevPackages { get; init; }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson
{
    public sealed class PackageJsonDto
    {
        public Dictionary<string, string> Dependencies { get; set; } = new();
        public Dictionary<string, string> DevDependencies { get; set; } = new();
        /// <summary>Null when package.json has no workspaces.</summary>
        public ICollection<string> Workspaces { get; set; }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public class PackageManagerException : Exception
    {
        public ResolvingModuleType ModuleType { get; }
        public string Command { get; }
        public string Error { get; }
        public string Output { get; }
        public virtual DependencyResolverStatus Status => DependencyResolverStatus.ErrorUnknownReasonFromPackageManager;

        public PackageManagerException(string message, ResolvingModuleType moduleType, string command, string error, string output) : base(message)
        {
            ModuleType = moduleType;
            Command = command;
            Error = error ?? string.Empty;
            Output = output ?? string.Empty;
        }

        public void Log(IExtendedLogger logger)
        {
            logger.Error($"{ModuleType}: {Message}{Environment.NewLine}Command: {Command}{Environment.NewLine}Error: {Error}");
        }
    }

    public sealed class InvalidFileException : PackageManagerException
    {
        public InvalidFileException(string message, ResolvingModuleType moduleType, string command, string error, string output) : base(message, moduleType, command, error, output) { }
    }

    public sealed class PrerequisiteException : PackageManagerException
    {
        public PrerequisiteException(string message, ResolvingModuleType moduleType, string command, string error, string output) : base(message, moduleType, command, error, output) { }
    }

    public sealed class InstallDependenciesFailureException : PackageManagerException
    {
        public override DependencyResolverStatus Status => DependencyResolverStatus.ErrorReturnedFromPackageManager;

        public InstallDependenciesFailureException(string message, ResolvingModuleType moduleType, string command, string error, string output) : base(message, moduleType, command, error, output) { }
    }

    public sealed class PrivateArtifactoryInaccessibleException : PackageManagerException
    {
        public override DependencyResolverStatus Status => DependencyResolverStatus.ErrorReturnedFromPackageManager;

        public PrivateArtifactoryInaccessibleException(string message, ResolvingModuleType moduleType, string command, string error, string output) : base(message, moduleType, command, error, output) { }
    }

    public sealed class BuildDependenciesHierarchyException : PackageManagerException
    {
        public override DependencyResolverStatus Status => DependencyResolverStatus.ErrorReturnedFromPackageManager;

        public BuildDependenciesHierarchyException(string message, ResolvingModuleType moduleType, string command, string error, string output) : base(message, moduleType, command, error, output) { }
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    public interface IJsonFileParser
    {
        T Parse<T>(string filePath);
        T ParseString<T>(string json);
    }

    /// <summary>Malformed JSON throws Newtonsoft's JsonException.</summary>
    public sealed class JsonFileParser : IJsonFileParser
    {
        public T Parse<T>(string filePath) => ParseString<T>(File.ReadAllText(filePath));

        public T ParseString<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public interface IConfigurationFileProvider
    {
        string GetConfigurationFilePath(string baseDirectory, string fileName);
    }

    public sealed class ConfigurationFileProvider : IConfigurationFileProvider
    {
        /// <summary>The file's full path when it exists in baseDirectory, else null.</summary>
        public string GetConfigurationFilePath(string baseDirectory, string fileName)
        {
            string path = Path.GetFullPath(Path.Combine(baseDirectory, fileName));
            return File.Exists(path) ? path : null;
        }
    }
}
