/*
 * Groups the original and staged paths, the expected hash and size, the parent process, the
 * arguments and the target release.
 */
namespace Seltatra.Tools;

internal sealed record UpdateInstallRequest(string Original, string Staged, string Sha256, long Size, int ParentId, long ParentStartedTicks, string[] Arguments, string TargetVersion, int TargetBuild);
