/*
 * Expected full path, size, version and hash of one checked file.
 */
namespace IntegrityCheckTool;

internal sealed record FileIntegrityInfo(string Path, long Size, string Version, byte[] Hash)
{
}
