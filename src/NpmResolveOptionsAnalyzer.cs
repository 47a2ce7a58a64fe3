/*
 * Turns a scan's relative file paths into a DependencyResolutionConfiguration holding one
 * NpmResolveOptions per package.json, keyed by its relative path. Manifests are taken shortest
 * path first from a work list, so a root is seen before the manifests below it. When a root uses
 * Lerna with hoisting or declares workspaces, the manifests below it go into IgnoreFiles and leave
 * the work list, so they get no root options. A failure on one manifest is logged, that manifest
 * is dropped, and the rest go on.
 */
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Newtonsoft.Json;
using System.IO;
using Peldera.Infra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private const string LernaJsonFileName = "lerna.json";
    private const string YarnLockFileName = "yarn.lock";
    private readonly INpmCommandExecutor _npmCommandExecutor;
    private readonly IConfigurationFileProvider _configurationFileProvider;
    private readonly IJsonFileParser _jsonFileParser;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public NpmResolveOptionsAnalyzer(INpmCommandExecutor npmCommandExecutor, IConfigurationFileProvider configurationFileProvider, IJsonFileParser jsonFileParser, IFileSystem fileSystem, IExtendedLogger logger)
    {
        _npmCommandExecutor = npmCommandExecutor;
        _configurationFileProvider = configurationFileProvider;
        _jsonFileParser = jsonFileParser;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        DependencyResolutionConfiguration dependencyResolutionConfiguration = new();
        // The same .npmrc path, looked up once from the base directory, goes into every root
        // manifest's options.
        string npmConfigurationFilePath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, ".npmrc");
        // Only entries named package.json, case ignored, are queued. A parent's path is always
        // shorter than any path under its folder, so "package.json" (12 chars) comes before
        // "web/package.json" (16).
        List<string> packageJsons = relativeFilePaths
            .Where(path => Path.GetFileName(path).EqualsIgnoreCase("package.json"))
            .OrderBy(d => d.Length)
            .ToList();

        string currentPackageJson = string.Empty;
        // The loop ends because every pass removes currentPackageJson, either on success or in a
        // catch; it is assigned before any call that can throw.
        while (packageJsons.Any())
        {
            try
            {
                currentPackageJson = packageJsons.First();

                string workingDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(currentPackageJson) ?? string.Empty);
                string potentialLernaConfigPath = Path.Combine(Path.GetDirectoryName(currentPackageJson) ?? string.Empty, LernaJsonFileName);
                // Install is planned only for full, non-partial scans where npm's package-lock
                // setting is not "true". A failing npm config call throws PrerequisiteException,
                // which the general catch logs.
                bool installDependencies = !scanArguments.ShouldResolvePartialResults && !await _npmCommandExecutor.GetPackageLockConfigValue("npm", workingDirectory);
                // Lerna counts only when a lerna.json in the same folder as this manifest is among
                // the scanned paths, compared ignoring case.
                bool useLerna = relativeFilePaths.Any(d => potentialLernaConfigPath.EqualsIgnoreCase(d));
                bool useHoistWhenLerna = useLerna && scanArguments.ShouldUseHoistFlagWhenUseLerna;
                // Reads the workspaces field from the manifest on disk; invalid JSON surfaces as
                // InvalidFileException and is only logged as a warning.
                ICollection<string>? workspacesProject = GetWorkspacesProject(Path.Combine(baseDirectory, currentPackageJson));
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(
                    currentPackageJson,
                    new NpmResolveOptions(installDependencies, useLerna, useHoistWhenLerna, npmConfigurationFilePath, workspacesProject));
                packageJsons.Remove(currentPackageJson);

                // && binds tighter than ||, so this reads as (Lerna and the hoist flag) or a
                // non-empty workspace list.
                if (useLerna && scanArguments.ShouldUseHoistFlagWhenUseLerna || (workspacesProject != null && workspacesProject.Count > 0))
                {
                    // Nested packages are found by directory prefix, ended by a separator so that
                    // a root folder "a" does not match sibling folders such as "ab".
                    string currentDirectoryPrefix = Path.GetDirectoryName(currentPackageJson) is { Length: > 0 } currentDirectory
                        ? currentDirectory + Path.DirectorySeparatorChar
                        : string.Empty;
                    // For a manifest at the base directory the prefix is empty, so every remaining
                    // manifest is treated as nested.
                    List<string> nestedPackageJsons = packageJsons
                        .Where(d => !d.EqualsIgnoreCase(currentPackageJson) &&
                                    (Path.GetDirectoryName(d) + Path.DirectorySeparatorChar).StartsWith(currentDirectoryPrefix))
                        .ToList();

                    dependencyResolutionConfiguration.IgnoreFiles.AddRange(nestedPackageJsons);

                    foreach (string nestedPackageJson in nestedPackageJsons)
                    {
                        // The yarn.lock check looks in the root manifest's directory, not the
                        // nested one's. When yarn.lock is absent and Lerna is off, each nested
                        // manifest also gets options with install off and the root's workspace
                        // list, while still being listed in IgnoreFiles.
                        if (!ExistsYarnLockInDirectory(workingDirectory) && !useLerna)
                        {
                            dependencyResolutionConfiguration.FileResolveConfigurations.Add(
                                nestedPackageJson,
                                new NpmResolveOptions(false, false, false, null, workspacesProject));
                        }

                        packageJsons.Remove(nestedPackageJson);
                    }

                    continue;
                }
            }
            catch (InvalidFileException e)
            {
                packageJsons.Remove(currentPackageJson);
                _logger.Warning(e.Message);
            }
            catch (Exception e)
            {
                packageJsons.Remove(currentPackageJson);
                _logger.Error($"Fail to add {currentPackageJson} to resolution", e);
            }
        }

        return dependencyResolutionConfiguration;
    }

    /// <summary>
    /// Checks the real file system through File.Exists and returns null when the manifest is
    /// absent. A JsonException from parsing becomes an InvalidFileException tagged for the Npm
    /// module.
    /// </summary>
    private ICollection<string>? GetWorkspacesProject(string? packageJsonPath)
    {
        if (!File.Exists(packageJsonPath))
        {
            return null;
        }

        try
        {
            PackageJsonDto packageJsonDto = _jsonFileParser.Parse<PackageJsonDto>(packageJsonPath);
            return packageJsonDto.Workspaces;
        }
        catch (JsonException e)
        {
            throw new InvalidFileException($"File {packageJsonPath} is not a valid Json", ResolvingModuleType.Npm, string.Empty, $"File {packageJsonPath} could not be deserialized as a dynamic json", e.ToString());
        }
    }

    private bool ExistsYarnLockInDirectory(string pathDirectory)
    {
        return _fileSystem.FileExists(Path.Combine(pathDirectory, YarnLockFileName));
    }
}
