// Does the host scanner's part: builds the container, plans the scan of a folder and resolves
// every planned package.json, printing the results as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Peldera.SourceResolver;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

// Accepts one or two arguments, the folder to scan and an optional JSON file of scan arguments;
// any other count prints the usage line and exits with code 2.
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> [<scan-arguments.json>]");
    return 2;
}

string folder = Path.GetFullPath(args[0]);
// Without a second argument a default ScanArguments is used, with every flag false and empty proxy
// and additional-argument collections.
ScanArguments scanArguments = args.Length > 1
    ? JsonConvert.DeserializeObject<ScanArguments>(File.ReadAllText(args[1]))
    : new ScanArguments();

ContainerBuilder builder = new();
builder.RegisterModule(new HostModule(scanArguments));
builder.RegisterModule<NpmRegistrarModule>();
using IContainer container = builder.Build();

// Paths are kept relative to the folder, and any path with a segment exactly equal to node_modules
// is dropped: "a/node_modules/x/package.json" is excluded, while "node_modules_old/package.json"
// stays.
List<string> files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
    .Select(file => Path.GetRelativePath(folder, file))
    .Where(file => !file.Split(Path.DirectorySeparatorChar).Contains("node_modules"))
    .ToList();

List<DependencyResolutionResult> results = new();
using IScanMetadataCollectionScope scope = new ScanMetadataCollectionScope("example");
// Only configurations whose file patterns match at least one collected file are run; matching is
// by file name, so "pkg/package.json" matches the pattern "package.json".
foreach (IResolutionConfiguration configuration in container.Resolve<IEnumerable<IResolutionConfiguration>>()
             .Where(configuration => files.Any(configuration.SupportedFilePatterns.Matches)))
{
    // The analyzer gets every collected file, the base folder and the scan arguments, and returns
    // a map from each relative manifest path to its options.
    DependencyResolutionConfiguration plan = await container.Resolve<IResolveOptionsAnalyzer>().GenerateResolveOptions(files, folder, scanArguments);
    foreach ((string file, ResolveOptions options) in plan.FileResolveConfigurations)
    {
        // The options name the resolver, which is looked up as an Autofac named registration; a
        // name with no registration makes Autofac throw.
        IDependencyResolver resolver = container.ResolveNamed<IDependencyResolver>(options.DependencyResolver);
        // ShouldUseNewTreeStructure picks the entry point; every file shares the one diagnostics
        // scope, and its results are appended.
        results.AddRange(scanArguments.ShouldUseNewTreeStructure
            ? await resolver.ResolveDependenciesNewTree(scope, options, folder, file)
            : await resolver.ResolveDependencies(folder, file, options, scope));
    }
}

// StringEnumConverter writes enums by name rather than number.
Console.WriteLine(JsonConvert.SerializeObject(results, Formatting.Indented, new StringEnumConverter()));
return 0;
