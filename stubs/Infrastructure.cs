// Stand-in for the host scanner's infrastructure types (scan configuration, diagnostics, proxies, file system, scan arguments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Infrastructure
{
    public enum DependencyType
    {
        Npm,
        Lerna
    }
}

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public interface IResolutionConfiguration
    {
        ScanFilePattern SupportedFilePatterns { get; }
        DependencyType DependencyType { get; }
        string DependencyResolver { get; }
    }

    /// <summary>
    /// File names separated by commas; a file matches when its name is one of them, case ignored.
    /// </summary>
    public sealed class ScanFilePattern
    {
        private readonly string[] _fileNames;

        public ScanFilePattern(string patterns)
        {
            _fileNames = patterns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public bool Matches(string fileName) => _fileNames.Any(name => name.EqualsIgnoreCase(Path.GetFileName(fileName)));
    }
}

namespace Peldera.SourceResolver.Infrastructure.Diagnostics
{
    public interface IScanMetadataCollectionScope : IDisposable
    {
        IScanMetadataCollectionScope StartNewScope(string name);
    }

    public sealed class ScanMetadataCollectionScope : IScanMetadataCollectionScope
    {
        public string Name { get; }

        public ScanMetadataCollectionScope(string name)
        {
            Name = name;
        }

        public IScanMetadataCollectionScope StartNewScope(string name) => new ScanMetadataCollectionScope($"{Name}/{name}");

        public void Dispose()
        {
        }
    }
}

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public sealed class Proxy
    {
        /// <summary>"http" or "https".</summary>
        public string Protocol { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}

namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    public interface IFileSystem
    {
        Task<string> ReadFileAsync(string path);
        string ReadFile(string path);
        bool FileExists(string path);
        Task<IEnumerable<string>> ReadAllLinesAsync(string path);
        Task WriteLinesAsync(string path, IEnumerable<string> lines);
        void WriteFile(string path, string content);
        void RestoreContent(string path, string content);
    }

    public sealed class FileSystem : IFileSystem
    {
        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public async Task<string> ReadFileAsync(string path) => File.Exists(path) ? await File.ReadAllTextAsync(path) : null;

        public string ReadFile(string path) => File.ReadAllText(path);

        public bool FileExists(string path) => File.Exists(path);

        public async Task<IEnumerable<string>> ReadAllLinesAsync(string path) => await File.ReadAllLinesAsync(path);

        public Task WriteLinesAsync(string path, IEnumerable<string> lines) => File.WriteAllLinesAsync(path, lines);

        public void WriteFile(string path, string content) => File.WriteAllText(path, content);

        /// <summary>
        /// Null content, read from a file that did not exist, removes the file again.
        /// </summary>
        public void RestoreContent(string path, string content)
        {
            if (content == null)
            {
                File.Delete(path);
                return;
            }

            File.WriteAllText(path, content);
        }
    }

    public static class FileFolderUtils
    {
        public static bool DoesFileExistInSameFolder(string filePath, string fileName) =>
            File.Exists(Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty, fileName));
    }
}

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public interface IScanArguments
    {
        bool ShouldResolvePartialResults { get; }
        bool ShouldUseNewTreeStructure { get; }
        bool ShouldUseHoistFlagWhenUseLerna { get; }
        ICollection<Proxy> Proxies { get; }
        IDictionary<DependencyType, string> AdditionalScanArguments { get; }
    }

    public sealed class ScanArguments : IScanArguments
    {
        public bool ShouldResolvePartialResults { get; set; }
        public bool ShouldUseNewTreeStructure { get; set; }
        public bool ShouldUseHoistFlagWhenUseLerna { get; set; }
        public ICollection<Proxy> Proxies { get; set; } = new List<Proxy>();
        public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; } = new Dictionary<DependencyType, string>();
    }

    public interface IScanArgumentsProvider
    {
        IScanArguments GetScanArguments();
    }

    public sealed class ScanArgumentsProvider : IScanArgumentsProvider
    {
        private readonly ScanArguments _scanArguments;

        public ScanArgumentsProvider(ScanArguments scanArguments)
        {
            _scanArguments = scanArguments;
        }

        public IScanArguments GetScanArguments() => _scanArguments;
    }
}
