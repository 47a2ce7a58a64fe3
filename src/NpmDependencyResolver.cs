/*
 * Resolves the dependencies of one npm package.json by running npm or lerna through injected
 * services, reading the npm dependency tree and loading it into a shared dependency-resolution
 * service as nodes plus parent-child edges. Both public entry points run the same flow inside a
 * logging span. That flow resets the shared service, checks prerequisites, may rewrite the sibling
 * .npmrc (dropping unresolved env placeholders, adding proxy lines), then resolves with the main
 * npm service. When partial results are enabled and npm failed, it retries with the fallback
 * service and records package.json entries as potential private packages. The .npmrc content is
 * restored in a finally block, and results are read back from the shared service in old or new
 * tree shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Proxy;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Npm
{
    /// <summary>
    /// Holds no per-file state of its own; everything gathered for a file lives in the injected
    /// dependency-resolution service, which is why Resolve resets it before each file.
    /// </summary>
    public sealed class NpmDependencyResolver : IDependencyResolver
    {
        private const string YarnLockFileName = "yarn.lock";
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly INpmService _npmPartialResultsFallbackService;
        private readonly INpmCommandExecutor _npmCommandExecutor;
        private readonly ILernaCommandExecutor _lernaCommandExecutor;
        private readonly INpmProxyBuilder _proxyBuilder;
        private readonly IScanArguments _scanArguments;
        private readonly INpmService _npmService;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public NpmDependencyResolver(
            IIndex<string, INpmService> npmServices,
            IScanArgumentsProvider scanArgumentsProvider,
            INpmCommandExecutor npmCommandExecutor,
            ILernaCommandExecutor lernaCommandExecutor,
            IDependencyResolutionService dependencyResolutionService,
            IFileSystem fileSystem,
            INpmProxyBuilder proxyBuilder,
            IExtendedLogger logger)
        {
            // Two INpmService implementations are picked from the Autofac keyed index by string
            // key, so these keys must match the registrations or construction fails. The fallback
            // one is used only by TryFallback.
            _npmPartialResultsFallbackService = npmServices["NpmPartialResultFallbackService"];
            _dependencyResolutionService = dependencyResolutionService;
            // Scan arguments are read once here and reused for every file this instance resolves.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _npmService = npmServices["NpmService"];
            _npmCommandExecutor = npmCommandExecutor;
            _lernaCommandExecutor = lernaCommandExecutor;
            _proxyBuilder = proxyBuilder;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>
        /// Runs the same flow as ResolveDependenciesNewTree and differs only in span label and
        /// parameter order. The tree shape returned is decided by scan arguments in
        /// EndDependencyResolution, not by which entry point was called.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath)
                , "NpmDependencyResolver: old tree");
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath)
                , "NpmDependencyResolver: new tree");
        }


        /// <summary>
        /// Each early or normal exit returns EndDependencyResolution, so the caller always receives
        /// whatever the shared service has collected along with the status set here.
        /// </summary>
        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(NpmDependencyResolver));
            // Reset must come first because the shared service accumulates dependencies, status
            // and message across calls; without it a previous file's results would leak into this
            // one.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.NpmModule);
            var status = await CheckPreRequisitesStatus(baseDirectory, relativeFilePath);
            // Skipped (not an npm file) and ErrorPackageManagerIsNotInstalled are recorded as the
            // final status without touching .npmrc or running npm.
            if (status != DependencyResolverStatus.Ok)
            {
                _dependencyResolutionService.SetDependencyResolverStatus(status);
                return EndDependencyResolution();
            }

            // The manifest's folder is both where .npmrc is looked up and, later, npm's working
            // directory.
            var manifestFileLocation = Path.GetDirectoryName(Path.Combine(baseDirectory, relativeFilePath)) ?? string.Empty;
            var configFile = Path.Combine(manifestFileLocation, ".npmrc");
            // The original content is captured before any rewrite below, so the finally block can
            // put it back.
            var configFileOriginalContent = await _fileSystem.ReadFileAsync(configFile);

            // Only with partial results enabled: if npm rejects the config because an env
            // placeholder can't be resolved, those lines are removed so npm can still run.
            if (_scanArguments.ShouldResolvePartialResults && _fileSystem.FileExists(configFile))
            {
                await CleanEnvVarsIfNonExisting(manifestFileLocation, configFile);
            }

            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                BuildProxies(configFile);
            }

            try
            {
                await TryResolveDependenciesNewTree(_npmService, baseDirectory, relativeFilePath, resolveOptions);

                // These two statuses mean npm itself failed; statuses such as Skipped,
                // LernaNotInstalled or FailedWithPartialResults never trigger the fallback.
                var shouldFallback = _dependencyResolutionService.GetDependencyResolverStatus() is DependencyResolverStatus.ErrorUnknownReasonFromPackageManager or DependencyResolverStatus.ErrorReturnedFromPackageManager;
                if (_scanArguments.ShouldResolvePartialResults &&
                    shouldFallback)
                {
                    await TryFallback(resolveOptions, baseDirectory, relativeFilePath);
                }
            }
            finally
            {
                // The file is restored only under the same settings that could have rewritten it,
                // and it runs even when resolution throws. If .npmrc did not exist before but
                // BuildProxies created it, it still exists here and is overwritten with the
                // content read earlier.
                if (_fileSystem.FileExists(configFile) 
                    && (_scanArguments.ShouldResolvePartialResults || !_scanArguments.Proxies.IsNullOrEmpty()))
                {
                    _fileSystem.RestoreContent(configFile, configFileOriginalContent);
                }
            }

            return EndDependencyResolution();
        }

        /// <summary>
        /// Runs the whole resolution again with the fallback service, which first resets status and
        /// message to Ok and empty.
        /// </summary>
        private async Task TryFallback(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            _logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");
            await TryResolveDependenciesNewTree(_npmPartialResultsFallbackService, baseDirectory, relativeFilePath, resolveOptions);
            await CreatePotentialPrivatePackages(baseDirectory, relativeFilePath);
            // Any usable output counts as partial. For example, if the fallback ends Ok, or errors
            // after some dependencies were added, the status becomes FailedWithPartialResults.
            // Only a failure with no dependencies at all keeps the fallback's own error status.
            var partialResults = _dependencyResolutionService.GetDependencyResolverStatus() == DependencyResolverStatus.Ok
                                 || _dependencyResolutionService.HasDependencies();
            _dependencyResolutionService.SetDependencyResolverStatus(partialResults
                ? DependencyResolverStatus.FailedWithPartialResults
                : _dependencyResolutionService.GetDependencyResolverStatus());
        }

        /// <summary>
        /// Every package.json dependency and devDependency is passed on as a name plus its declared
        /// version range. These are entries npm could not resolve and may come from a private
        /// registry.
        /// </summary>
        private async Task CreatePotentialPrivatePackages(string baseDirectory, string relativeFilePath)
        {
            var fileContent = await _fileSystem.ReadFileAsync(Path.Combine(baseDirectory, relativeFilePath));

            // An empty or whitespace manifest adds nothing. If deserialization yields null, both
            // sequences passed on are null.
            if (string.IsNullOrWhiteSpace(fileContent))
            {
                return;
            }

            var packageJson = JsonConvert.DeserializeObject<PackageJsonDto>(fileContent);

            var generalDependenciesPackages = packageJson?.Dependencies.Select(x => new Package(x.Key, x.Value));
            var devDependenciesPackages = packageJson?.DevDependencies.Select(x => new Package(x.Key, x.Value));

            _dependencyResolutionService.AddPotentialPrivatePackage(generalDependenciesPackages, devDependenciesPackages);
        }

        /// <summary>
        /// Shared by the main and fallback runs; the service argument decides how the lock file and
        /// dependency tree are produced.
        /// </summary>
        private async Task TryResolveDependenciesNewTree(INpmService service, string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            // Status and message are reset so that, during a fallback, the main run's error does
            // not survive unless this run fails too.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Ok);
            _dependencyResolutionService.SetMessage(string.Empty);
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // Precondition: only NpmResolveOptions carry the lerna, install, config-file and
            // workspace settings read below.
            Ensure.That("resolveOptions is not NpmResolveOptions", resolveOptions is NpmResolveOptions);
            var npmResolveConfiguration = resolveOptions as NpmResolveOptions;

            var allDependencies = new Dictionary<string, (ResolvedDependencyId NodeId, ResolvedDependencyV2 ResolvedDependency)>();
            var workingDirectory = Path.GetDirectoryName(fullFilePath);
            try
            {
                var isNpm6Installed = await _npmCommandExecutor.IsNpm6Installed();
                // Lerna is used only when requested and npm 6 is detected; otherwise the plain npm
                // path runs even with UseLerna set.
                if (npmResolveConfiguration?.UseLerna == true && isNpm6Installed)
                {
                    var isInstalled = await _lernaCommandExecutor.IsInstalled();
                    if (!isInstalled)
                    {
                        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.LernaNotInstalled);
                        // Returning here skips the tree and leaves LernaNotInstalled, which does
                        // not qualify for fallback.
                        return;
                    }

                    await RunLernaService(fullFilePath, workingDirectory, npmResolveConfiguration.LernaHoist);
                }
                else
                {
                    await GeneratePackageLock(fullFilePath, workingDirectory, npmResolveConfiguration?.InstallDependencies ?? false, service, npmResolveConfiguration?.ConfigFileFullPath);
                }

                // The tree comes from the service passed in, so the fallback service can produce
                // it differently from the main one.
                var npmDependencyTree = await service.GenerateDependencyTree(workingDirectory, npmResolveConfiguration?.Workspaces);

                await ResolveDependenciesRecursivelyNewTree(workingDirectory, npmDependencyTree, allDependencies, npmResolveConfiguration?.Workspaces);

                // The tree's top-level count is compared with all distinct name:version entries
                // collected, transitive ones included. Example: 3 top-level entries, one marked
                // missing and one without a version, none with children, gives 1 collected, and 3
                // > 1 marks the result partial. A null dependency map compares false and gives Ok.
                _dependencyResolutionService.SetDependencyResolverStatus(npmDependencyTree.Dependencies?.Count > allDependencies.Count
                    ? DependencyResolverStatus.FailedWithPartialResults
                    : DependencyResolverStatus.Ok);
            }
            catch (PackageManagerException exception)
            {
                exception.Log(_logger);
                // PackageManagerException carries its own status, so the reason npm gave decides
                // whether the fallback runs.
                _dependencyResolutionService.SetDependencyResolverStatus(exception.Status);
                _dependencyResolutionService.SetMessage($"Npm package manager failed - {exception.Message}");
            }
            catch (Exception exception)
            {
                _logger.Error("NpmDependencyResolver failed.", exception);
                // Any other exception is mapped to an unknown package-manager error, which makes
                // it eligible for the fallback.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ErrorUnknownReasonFromPackageManager);
                _dependencyResolutionService.SetMessage($"NpmDependencyResolver failed - {exception.Message}");
            }
        }

        /// <summary>
        /// Asking npm for a config value serves only as a probe; its result is discarded, and the
        /// probe matters only because npm may throw while parsing .npmrc.
        /// </summary>
        private async Task CleanEnvVarsIfNonExisting(string workingDirectory, string npmRcFile)
        {
            try
            {
                await _npmService.GetPackageLockConfigValue(workingDirectory);
            }
            catch (PrerequisiteException exception)
            {
                // Only the env-substitution failure is handled. Every line containing "${" is
                // dropped, so a line like "//registry/:_authToken=${TOKEN}" is removed, and the
                // file is restored afterwards by Resolve. Any other prerequisite error propagates
                // out of Resolve.
                if (exception.Error.Contains("Failed to replace env in config"))
                {
                    var content = (await _fileSystem.ReadAllLinesAsync(npmRcFile))
                        .Where(line => !line.Contains("${"));


                    await _fileSystem.WriteLinesAsync(npmRcFile, content);
                }
                else
                {
                    throw;
                }
            }
        }

        private void BuildProxies(string npmRcFile)
        {
            // If the proxy builder yields neither prefix, .npmrc is left untouched.
            var (httpProxyAuthPrefix, httpsProxyAuthPrefix) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            if (string.IsNullOrEmpty(httpProxyAuthPrefix) && string.IsNullOrEmpty(httpsProxyAuthPrefix))
            {
                return;
            }

            Ensure.NotNullOrEmpty(nameof(npmRcFile), npmRcFile);
            var lines = new List<string>();

            if (!string.IsNullOrEmpty(httpProxyAuthPrefix))
            {
                lines.Add("proxy=" + httpProxyAuthPrefix);
            }

            if (!string.IsNullOrEmpty(httpsProxyAuthPrefix))
            {
                lines.Add("https-proxy=" + httpsProxyAuthPrefix);
            }

            if (_fileSystem.FileExists(npmRcFile))
            {
                // Blank lines are dropped by the split. Every line containing "proxy=" is also
                // dropped, which covers both proxy= and https-proxy=, so existing proxy settings
                // are replaced rather than duplicated. The new lines are appended at the end.
                var content = _fileSystem
                    .ReadFile(npmRcFile)
                    .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.Contains("proxy="))
                    .Concat(lines);

                _fileSystem.WriteFile(npmRcFile, string.Join(Environment.NewLine, content.ToArray()));
            }
            else
            {
                // With no .npmrc present, one is created holding only the proxy lines.
                _fileSystem.WriteFile(npmRcFile, string.Join(Environment.NewLine, lines.ToArray()));
            }
        }

        private async Task<DependencyResolverStatus> CheckPreRequisitesStatus(string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            // A non-package.json file, or one npm shouldn't own, is reported as Skipped rather
            // than as an error.
            if (!ShouldResolveFile(fullFilePath))
            {
                return DependencyResolverStatus.Skipped;
            }

            var isInstalled = await _npmService.IsInstalled();
            if (isInstalled is false)
            {
                _logger.Error("Npm package manager is not installed");
                return DependencyResolverStatus.ErrorPackageManagerIsNotInstalled;
            }

            return DependencyResolverStatus.Ok;
        }

        private bool ShouldResolveFile(string fullFilePath)
        {
            // The file must be named package.json, compared case-insensitively. npm owns it when a
            // package-lock.json or npm-shrinkwrap.json sits beside it, or when no yarn.lock does.
            // A folder with only yarn.lock is skipped, but one with both yarn.lock and
            // package-lock.json is resolved.
            var shouldResolve =
                Path.GetFileName(fullFilePath).EqualsIgnoreCase("package.json") &&
                (FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, "package-lock.json") ||
                 FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, "npm-shrinkwrap.json") ||
                 !FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, YarnLockFileName));
            if (!shouldResolve)
            {
                _logger.Debug($"NpmService skipped {fullFilePath}");
            }

            return shouldResolve;
        }

        /// <summary>
        /// An existing lock or shrinkwrap file is used as-is; bootstrap runs only without one, with
        /// the hoist flag taken from the options.
        /// </summary>
        private async Task RunLernaService(string packageJsonFileFullPath, string workingDirectory, bool useHoistFlag)
        {
            if (!FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json") &&
                !FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json"))
            {
                await _lernaCommandExecutor.RunBootstrapCommand(workingDirectory, useHoistFlag);
            }
        }

        /// <summary>
        /// Without an existing lock or shrinkwrap file, npm either performs a full install or only
        /// writes a lock file, as the options choose. An existing lock file is never regenerated.
        /// </summary>
        private static async Task GeneratePackageLock(string packageJsonFileFullPath, string workingDirectory, bool installDependencies, INpmService npmService, string configFilePath = null)
        {
            if (!FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json") &&
                !FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json"))
            {
                if (installDependencies)
                {
                    await npmService.RunInstallCommand(workingDirectory, configFilePath);
                }
                else
                {
                    await npmService.GeneratePackageLockFile(workingDirectory, configFilePath);
                }
            }
        }

        private async Task ResolveDependenciesRecursivelyNewTree
            (
                string projectDirectory,
                NpmListResult npmListResult,
                IDictionary<string, (ResolvedDependencyId NodeId, ResolvedDependencyV2 ResolvedDependency)> allDependencies,
                ICollection<string> workspaces
            )
        {
            /*
                Generate NPM dependencies list and extract his dependencies recursively.
                Because all of it must exist in 'package-json' file so the first repetition
                must contain direct dependencies.

                Direct dependency - Appears in package-json file
                isDev:true means that from now on all his dependencies are dev dependencies
             */
            var dependencyTree = npmListResult ?? await _npmService.GenerateDependencyTree(projectDirectory, workspaces);

            // Entries marked missing are filtered only at this top level; nested missing entries
            // are still walked. Each remaining entry starts a walk as a direct dependency with its
            // own Dev flag.
            var dependencies = dependencyTree
                               .Dependencies
                               .EmptyIfNull()
                               .Where(d => d.Value.Missing == false);

            foreach (var (dependencyName, dependency) in dependencies)
            {
                ExtractDependenciesRecursiveNewTree(dependency, dependencyName, allDependencies, isDirect: true, dependency.Dev);
            }

            // Edges are built only after every node is collected, so a child discovered later in
            // the walk can still be linked.
            CreateRelationshipBetweenResolvedDependenciesV2(allDependencies);
        }

        /// <summary>
        /// Nodes are keyed by "name:version", so the same package reached through several parents
        /// becomes one node. A node is stored only after its children are walked, and its flags and
        /// children are merged into the first stored copy.
        /// </summary>
        private void ExtractDependenciesRecursiveNewTree(
            PackageLockDependency dependency,
            string dependencyName,
            IDictionary<string, (ResolvedDependencyId NodeId, ResolvedDependencyV2 ResolvedDependency)> extractedDependencies,
            bool isDirect,
            bool isDev)
        {
            // A versionless entry and its whole subtree are skipped, and it gets no dictionary
            // entry.
            if (dependency.Version.IsNullOrWhitespace())
            {
                _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={dependencyName}]", dependency);
                return;
            }

            // A fresh Guid is made on every visit. When the key already exists, this object is
            // used only to merge into the stored node and is then discarded, so the stored node
            // keeps the first Id.
            var npmDependencyV2 = CreateNpmDependencyV2(Guid.NewGuid(), dependencyName, dependency.Version, isDirect, isDev, dependency.Resolved);
            var extractedDependenciesKey = $"{dependencyName}:{dependency.Version}";
            if (extractedDependencies.ContainsKey(extractedDependenciesKey))
            {
                // Flags only ever widen: once direct, a node stays direct, and once reached as
                // non-dev, it stays non-dev. Example: lodash:4 first seen dev under a test tool,
                // then as a top-level non-dev entry, ends up direct and non-dev.
                ChangeIsDirectIfNeeded(extractedDependencies[extractedDependenciesKey].ResolvedDependency, npmDependencyV2);
                ChangeIsDevIfNeeded(extractedDependencies[extractedDependenciesKey].ResolvedDependency, npmDependencyV2);
            }

            foreach (var (childDependencyName, childDependency) in dependency.Dependencies.EmptyIfNull())
            {
                if (childDependency.Version.IsNullOrWhitespace())
                {
                    _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={childDependencyName}]", childDependency);
                    continue;
                }

                // Child identity is name plus version; the check prevents duplicate child entries
                // for one node.
                var childDependencyMetadata = new ChildDependencyId(childDependencyName, childDependency.Version);

                if (!npmDependencyV2.Children.Contains(childDependencyMetadata))
                {
                    npmDependencyV2.Children.Add(childDependencyMetadata);
                }

                // Children are never direct and inherit the parent's dev flag, not their own, so
                // anything under a dev dependency is dev.
                ExtractDependenciesRecursiveNewTree(childDependency, childDependencyName, extractedDependencies, isDirect: false, isDev);
            }

            if (extractedDependencies.TryGetValue(extractedDependenciesKey, out var existingDependency))
            {
                MergeExtractedChildrenNewTree(existingDependency.ResolvedDependency, npmDependencyV2);

                ChangeIsDirectIfNeeded(existingDependency.ResolvedDependency, npmDependencyV2);
                ChangeIsDevIfNeeded(existingDependency.ResolvedDependency, npmDependencyV2);
                return;
            }

            // Stored as a tuple whose NodeId equals the node's own Id, which lets
            // CreateRelationshipBetweenResolvedDependenciesV2 detect a missed lookup.
            extractedDependencies[extractedDependenciesKey] = (npmDependencyV2.Id, npmDependencyV2);
        }

        private void CreateRelationshipBetweenResolvedDependenciesV2
            (
                IDictionary<string, (ResolvedDependencyId NodeId, ResolvedDependencyV2 ResolvedDependency)> allDependencies
            )
        {
            // Each collected node is added exactly once. Edges then point to stored nodes, so
            // every parent of a shared package links to the same instance.
            foreach (var (_, nodeNamePairValues) in allDependencies)
            {
                var resolvedDependency = nodeNamePairValues.ResolvedDependency;
                var children = resolvedDependency.Children;

                _dependencyResolutionService.AddDependency(resolvedDependency);
                children.ForEach(d =>
                {
                    // The child's string form must match a "name:version" key. On a miss
                    // TryGetValue leaves the tuple at default with null members, so no edge is
                    // added; children skipped for lacking a version were never recorded as
                    // children.
                    allDependencies.TryGetValue(d.ToString(), out var childDependency);
                    if (childDependency.NodeId != null && childDependency.ResolvedDependency != null)
                    {
                        _dependencyResolutionService.AddChildDependency(resolvedDependency, childDependency.ResolvedDependency);
                    }
                });
            }
        }

        /// <summary>
        /// One-way update: a non-direct source never clears IsDirect on the destination.
        /// </summary>
        private static void ChangeIsDirectIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            if (srcResolvedDependency.IsDirect)
            {
                dstResolvedDependency.IsDirect = true;
            }
        }

        /// <summary>
        /// One-way update: a dev source never sets IsDevelopment on the destination, so non-dev
        /// wins.
        /// </summary>
        private static void ChangeIsDevIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            if (!srcResolvedDependency.IsDevelopment)
            {
                dstResolvedDependency.IsDevelopment = false;
            }
        }

        /// <summary>
        /// Adds only children not already present by Equals, preserving the destination's existing
        /// order and appending new ones.
        /// </summary>
        private static void MergeExtractedChildrenNewTree(ResolvedDependencyV2 dstResolvedDependency, ResolvedDependencyV2 srcResolvedDependency)
        {
            var distinctSrcChildDependencies = srcResolvedDependency.Children.Where(x => !dstResolvedDependency.Children.Any(y => y.Equals(x)));
            dstResolvedDependency.Children.AddRange(distinctSrcChildDependencies);
        }

        /// <summary>
        /// The output shape follows the scan argument, not which public entry point was used;
        /// ToArray materializes the result before it leaves this class.
        /// </summary>
        private IEnumerable<DependencyResolutionResult> EndDependencyResolution()
        {
            if (!_scanArguments.ShouldUseNewTreeStructure)
            {
                return _dependencyResolutionService.EndDependencyResolutionOldTree(null, null).ToArray();
            }

            return _dependencyResolutionService.EndDependencyResolution(null, null).ToArray();
        }

        /// <summary>
        /// Every npm node gets ResolvingModuleType.NpmModule and both boolean flags set to false.
        /// The lock file's resolved URL, which may be null, travels in the additional data.
        /// </summary>
        private static ResolvedDependencyV2 CreateNpmDependencyV2(
            Guid nodeId,
            string name,
            string version,
            bool isDirect,
            bool isDevelopment,
            string resolvedUrl = null)
        {
            return new ResolvedDependencyV2(nodeId,
                name,
                version,
                isDirect,
                isDevelopment,
                ResolvingModuleType.NpmModule,
                false,
                false,
                new ResolvedDependencyAdditionalData {ResolvedUrl = resolvedUrl});                 
        }
    }
}
