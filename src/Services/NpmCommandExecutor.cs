/*
 * Builds npm CLI commands and runs them through ICommandExecutor in a given directory. The
 * lock-file, install and tree operations first run "npm --version" and choose the npm 6 templates
 * when the major version is 6 or lower, and the newer templates otherwise. Extra npm arguments
 * from the scan settings are appended to lock-file and install commands. GenerateDependencyTree
 * lists the dev and prod trees from the lock file and merges them, reshaping them for workspaces
 * when a list is given. IsRegistryUnreachable asks npm for its configured registry and probes it
 * with an HTTP HEAD request.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RestSharp;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Npm.Services;

public class NpmCommandExecutor : INpmCommandExecutor
{
    /// <summary>
    /// In every template {0} takes the --userconfig flag or nothing; the npm 6 no-registry forms
    /// pass --reg=false.
    /// </summary>
    private const string CreatePackageLockFileFormatNpm6 = "install --package-lock-only {0}";
    private const string CreatePackageLockFileFormatNoRegistryNpm6 = "install --reg=false --package-lock-only {0}";

    private const string InstallDependenciesCommandFormatNpm6 = "install --ignore-scripts {0}";
    private const string InstallDependenciesCommandFormatNoRegistryNpm6 = "install --reg=false --ignore-scripts {0}";

    private const string CreateDevDependencyTreeJsonNpm6 = "ls --dev --all --json --package-lock";
    private const string CreateProdDependencyTreeJsonNpm6 = "ls --prod --all --json --package-lock";

    /// <summary>
    /// Templates for npm above major version 6 add --legacy-peer-deps and --ignore-scripts; the
    /// no-registry forms set --registry to the public npm registry.
    /// </summary>
    private const string CreatePackageLockFileFormat = "install --package-lock-only --legacy-peer-deps --ignore-scripts {0}";
    private const string CreatePackageLockFileFormatNoRegistry = "install --package-lock-only --legacy-peer-deps --ignore-scripts --registry='https://registry.npmjs.org/' {0}";
    private const string InstallDependenciesCommandFormat = "install --legacy-peer-deps --ignore-scripts {0}";
    private const string InstallDependenciesCommandFormatNoRegistry = "install --legacy-peer-deps --ignore-scripts --registry='https://registry.npmjs.org/' {0}";
    /// <summary>
    /// Both listings read from the lock file; --include dev and --omit dev yield the dev and prod
    /// trees that GenerateDependencyTree merges.
    /// </summary>
    private const string CreateDevDependencyTreeJson = "ls --package-lock-only --legacy-peer-deps --json --all --include dev";
    private const string CreateProdDependencyTreeJson = "ls --package-lock-only --legacy-peer-deps --json --all --omit dev";

    /// <summary>
    /// Run as given, without the npmPath that callers choose elsewhere.
    /// </summary>
    private const string GetConfiguredRegistry = "npm config get registry";

    /// <summary>
    /// Each pattern captures the unreachable host in group 1, which ParseCreatePackageLockFileError
    /// reports.
    /// </summary>
    private const string PrivateArtifactoryGitNotFoundErrorRegex = "fatal: unable to look up (.*?) \\(port";
    private const string PrivateArtifactoryNotFoundErrorRegex = "request to (.*?) failed, reason:";

    private readonly ICommandExecutor _commandExecutor;
    private readonly IJsonFileParser _jsonParser;
    private readonly IRestClient _restClient;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    public NpmCommandExecutor(
        ICommandExecutor commandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IJsonFileParser jsonParser,
        IRestClient restClient,
        IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _jsonParser = jsonParser;
        _restClient = restClient;
        _logger = logger;
        // Scan arguments are read once here and reused for every command.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public Task<bool> IsNodeInstalled()
    {
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest("node --version"));
    }

    public Task<bool> IsNpmInstalled(string npmPath)
    {
        // Success is decided by the command executor; the version text is not read.
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(npmPath + " --version"));
    }

    public async Task<bool> IsNpm6Installed(string npmPath = "npm")
    {
        CommandResult processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(npmPath + " --version"));
        // The major version is the text before the first dot of the trimmed output. "6.14.18"
        // gives 6 and true, and "10.2.4" gives 10 and false. Output that does not start with an
        // integer makes int.Parse throw.
        return int.Parse(processOutput.Output.Trim().Split('.')[0]) <= 6;
    }

    public async Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath)
    {
        // A non-zero exit throws PrerequisiteException carrying the command text, stderr and
        // stdout.
        CommandResult processOutput = await ExecuteNpmCommand(npmPath, dirPath, "config get package-lock");
        if (processOutput.ExitCode != 0)
        {
            throw new PrerequisiteException(
                "Could not get package-lock config value",
                ResolvingModuleType.Npm,
                $"{npmPath} config get package-lock",
                processOutput.Error,
                processOutput.Output);
        }

        // The comparison is exact after trimming and lowercasing.
        return processOutput.Output.Trim().ToLower() == "true";
    }

    /// <summary>
    /// Each public lock-file and install call repeats the version check, so npm runs twice per
    /// call.
    /// </summary>
    public async Task GeneratePackageLockFile(string npmPath, string dirPath, string configFilePath = null)
    {
        if (await IsNpm6Installed(npmPath))
        {
            await GeneratePackageLockFile(npmPath, dirPath, CreatePackageLockFileFormatNpm6, configFilePath);
            return;
        }

        await GeneratePackageLockFile(npmPath, dirPath, CreatePackageLockFileFormat, configFilePath);
    }

    public async Task GeneratePackageLockFileWithoutRegistry(string npmPath, string dirPath, string configFilePath = null)
    {
        if (await IsNpm6Installed(npmPath))
        {
            await GeneratePackageLockFile(npmPath, dirPath, CreatePackageLockFileFormatNoRegistryNpm6, configFilePath);
            return;
        }

        await GeneratePackageLockFile(npmPath, dirPath, CreatePackageLockFileFormatNoRegistry, configFilePath);
    }

    public async Task RunInstallCommand(string npmPath, string dirPath, string configFilePath = null)
    {
        if (await IsNpm6Installed(npmPath))
        {
            await RunInstallCommand(npmPath, dirPath, InstallDependenciesCommandFormatNpm6, configFilePath);
            return;
        }

        await RunInstallCommand(npmPath, dirPath, InstallDependenciesCommandFormat, configFilePath);
    }

    public async Task RunInstallCommandWithoutRegistry(string npmPath, string dirPath, string configFilePath = null)
    {
        if (await IsNpm6Installed(npmPath))
        {
            await RunInstallCommand(npmPath, dirPath, InstallDependenciesCommandFormatNoRegistryNpm6, configFilePath);
            return;
        }

        await RunInstallCommand(npmPath, dirPath, InstallDependenciesCommandFormatNoRegistry, configFilePath);
    }

    public async Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath, ICollection<string>? workspaces)
    {
        // Each listing that exits with a code other than 0 or 1 throws
        // BuildDependenciesHierarchyException.
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
        bool isNpm6Installed = await IsNpm6Installed(npmPath);
        
        NpmListResult? devDependencies = isNpm6Installed
            ? await GetDependencies(npmPath, dirPath, CreateDevDependencyTreeJsonNpm6, workspaces)
            : await GetDependencies(npmPath, dirPath, CreateDevDependencyTreeJson, workspaces);

        NpmListResult result = isNpm6Installed
            ? await GetDependencies(npmPath, dirPath, CreateProdDependencyTreeJsonNpm6, workspaces)
            : await GetDependencies(npmPath, dirPath, CreateProdDependencyTreeJson, workspaces);

        // With no dev listing, the prod result is returned unchanged.
        if (devDependencies?.Dependencies == null) return result;
        // Dev entries are flagged, and TryAdd keeps the prod entry when a package is in both. For
        // example, prod {a} and dev {a, b} give a as the prod object plus b marked Dev.
        foreach ((string? packageIdentifier, PackageLockDependency? packageLockDependency) in devDependencies.Dependencies)
        {
            packageLockDependency.Dev = true;
            result.Dependencies.TryAdd(packageIdentifier, packageLockDependency);
        }

        return result;
    }

    public async Task<bool> IsRegistryUnreachable(string dirPath)
    {
        string registry = await GetRegistryInUse(dirPath);

        // An empty registry string, which GetRegistryInUse returns when npm config fails, counts
        // as reachable.
        return !string.IsNullOrEmpty(registry) && RegistryIsUnreachable(registry);
    }

    private async Task<string> GetRegistryInUse(string dirPath)
    {
        CommandResult processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(dirPath, GetConfiguredRegistry));
        // Only exit code 0 yields a registry, lowercased; any other code is logged and gives an
        // empty string.
        if (processOutput.ExitCode == 0)
        {
            return processOutput.Output.ToLower();
        }

        _logger.Error($"Failed to execute NPM command `{GetConfiguredRegistry}` in {nameof(dirPath)}={dirPath}");
        return string.Empty;
    }

    private bool RegistryIsUnreachable(string url)
    {
        // Any status other than 200 OK, or a WebException, counts as unreachable; other exceptions
        // from the client propagate.
        RestRequest request = new(url, Method.HEAD);
        try
        {
            var response = _restClient.Execute(request);
            return response.StatusCode != HttpStatusCode.OK;
        }
        catch (WebException)
        {
            return true;
        }
    }

    /// <summary>
    /// Used for install commands. A null or empty path adds no flag; otherwise the flag ends in a
    /// space, so "/x/.npmrc" gives install --legacy-peer-deps --ignore-scripts --userconfig
    /// "/x/.npmrc" followed by a space.
    /// </summary>
    private string GenerateNpmInstallCommand(string installDependenciesCommandFormat, string configFilePath = null)
    {
        string configurationFileFlag = "";
        if (!configFilePath.IsNullOrEmpty())
        {
            configurationFileFlag += $"--userconfig \"{configFilePath}\" ";
        }

        return string.Format(installDependenciesCommandFormat, configurationFileFlag);
    }

    private Task<CommandResult> ExecuteNpmCommand(string npmPath, string workingDirectory, string args)
    {
        // Each npm call is logged with its working directory before it runs.
        _logger.Info($"Executing `{npmPath} {args}` in {nameof(workingDirectory)}={workingDirectory}");
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, npmPath + " " + args));
    }

    /// <summary>
    /// Used for lock-file commands. Only null gives no flag, so an empty path yields --userconfig
    /// "" with no trailing space.
    /// </summary>
    private static string GenerateConfigurationFileFlag(string configFilePath = null)
    {
        if (configFilePath == null)
        {
            return "";
        }

        return $"--userconfig \"{configFilePath}\"";
    }

    /// <summary>
    /// Returns the exception for the caller to throw. The git lookup pattern is tried first, then
    /// the npm request pattern. With no match the result is a generic
    /// InstallDependenciesFailureException. Otherwise a PrivateArtifactoryInaccessibleException
    /// lists one line per match, so stderr "fatal: unable to look up H (port" gives "Can't access
    /// host: H".
    /// </summary>
    private static Exception ParseCreatePackageLockFileError(CommandResult processOutput, string createPackageLockFileFormat)
    {
        MatchCollection gitMatches = Regex.Matches(processOutput.Error, PrivateArtifactoryGitNotFoundErrorRegex);
        if (gitMatches.Count == 0)
        {
            MatchCollection npmMatches = Regex.Matches(processOutput.Error, PrivateArtifactoryNotFoundErrorRegex);
            if (npmMatches.Count == 0)
            {
                return new InstallDependenciesFailureException("Failed to create package lock file", ResolvingModuleType.Npm, createPackageLockFileFormat, processOutput.Error, processOutput.Output);
            }

            // Both patterns use group 1 for the host, so the npm matches can stand in for the git
            // matches.
            gitMatches = npmMatches;
        }

        // A host appears once per match, so an error repeated in stderr lists its host repeatedly.
        IEnumerable<string> unableToResolveHosts = gitMatches.Select(x => "Can't access host: " + x.Groups[1].Value);

        return new PrivateArtifactoryInaccessibleException($"Failed to create package lock file {Environment.NewLine} {string.Join(Environment.NewLine, unableToResolveHosts)}", ResolvingModuleType.Npm, createPackageLockFileFormat, processOutput.Error, processOutput.Output);
    }

    private async Task<NpmListResult> GetDependencies(string npmPath, string dirPath, string commandToExecute, ICollection<string>? workspaces)
    {
        CommandResult processOutput = await ExecuteNpmCommand(npmPath, dirPath, commandToExecute);
        // exit 1 is just a warning -> https://npm.github.io/how-npm-works-docs/npm3/non-clean-exits.html
        if (processOutput.ExitCode != 0 && processOutput.ExitCode != 1)
        {
            throw new BuildDependenciesHierarchyException("Failed to generate npm dependency tree", ResolvingModuleType.Npm, commandToExecute, processOutput.Error, processOutput.Output);
        }

        // stdout is parsed as JSON even after exit code 1.
        NpmListResult npmListResult = _jsonParser.ParseString<NpmListResult>(processOutput.Output);
        // A null workspace list returns the tree as parsed. Any non-empty list sends it through
        // HandleWorkspacesDependencyTree, and an empty list leaves it unchanged.
        if (workspaces == null)
        {
            return npmListResult;
        }

        // The name compared against the workspaces is the last segment of dirPath, so
        // "/repo/packages/web" gives "web".
        string directoryName = Path.GetFileName(dirPath);
        if (workspaces.Contains(directoryName) || workspaces.Count > 0)
        {
            npmListResult = HandleWorkspacesDependencyTree(npmListResult, directoryName, workspaces);
        }

        return npmListResult;
    }

    /// <summary>
    /// Top-level entries whose key is a workspace name are removed. When that key equals
    /// directoryName, result.Dependencies is first replaced by that entry's own children, making
    /// that workspace's dependencies the top level. The caller's result object is changed and
    /// returned.
    /// </summary>
    private static NpmListResult HandleWorkspacesDependencyTree(NpmListResult result, string directoryName, IEnumerable<string> workspaces)
    {
        IEnumerable<KeyValuePair<string, PackageLockDependency>> workspaceProjectsDependencies = result.Dependencies.Where(d => workspaces.Contains(d.Key));
        foreach ((string? workspaceProject, PackageLockDependency? dependencies) in workspaceProjectsDependencies)
        {
            if (workspaceProject == directoryName)
            {
                result.Dependencies = dependencies.Dependencies;
            }

            result.Dependencies.Remove(workspaceProject);
        }

        return result;
    }

    private async Task GeneratePackageLockFile(string npmPath, string dirPath, string createPackageLockFileFormat, string configFilePath)
    {
        // The extra npm scan arguments follow after a space; when none are set the value is null
        // and only the space is added.
        string command = string.Format(createPackageLockFileFormat, GenerateConfigurationFileFlag(configFilePath));
        
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out string additionalArguments);
        string installCommand = $"{command} {additionalArguments}";

        CommandResult processOutput = await ExecuteNpmCommand(npmPath, dirPath, installCommand);
        // Unlike install, exit code 1 counts as failure here, and the thrown exception carries the
        // template rather than the full command.
        if (processOutput.ExitCode != 0)
        {
            throw ParseCreatePackageLockFileError(processOutput, createPackageLockFileFormat);
        }
    }

    private async Task RunInstallCommand(string npmPath, string dirPath, string installDependenciesCommandFormat, string configFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
        // The --userconfig flag here comes from GenerateNpmInstallCommand, not
        // GenerateConfigurationFileFlag.
        string npmInstallCommand = GenerateNpmInstallCommand(installDependenciesCommandFormat, configFilePath);

        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out string additionalArguments);
        string installCommand = $"{npmInstallCommand} {additionalArguments}";

        CommandResult processOutput = await ExecuteNpmCommand(npmPath, dirPath, installCommand);
        // Exit codes 0 and 1 pass, as for listings; any other code throws
        // InstallDependenciesFailureException with the full command line, npmPath included.
        if (processOutput.ExitCode != 0 && processOutput.ExitCode != 1)
        {
            string command = $"{npmPath} {installCommand}";
            throw new InstallDependenciesFailureException("Could not install dependencies in NpmService", ResolvingModuleType.Npm, command, processOutput.Error, processOutput.Output);
        }
    }
}
