namespace Peldera.SourceResolver.Npm;

/// <summary>
/// Marks this assembly for the registrations in NpmRegistrarModule.
/// </summary>
public sealed class AssemblyAnchor
{
}
