using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Seltatra.Tools;

namespace Seltatra.Tests.App;

public sealed class UpdateInstallerTests
{
    // Shell scripts stand in for the executables: the new one records the arguments it is
    // restarted with.
    private const string Old = "#!/bin/sh\nexit 0\n";
    private const string New = "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/restarted\"\n";

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 1)]
    public async Task Apply_WaitsForParent_ReplacesOnlyAVerifiedCopy_AndRestarts(bool corrupt, int code)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var original = Path.Combine(dir, "Seltatra Tools");
        var staged = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "stage")).FullName, "Seltatra Tools.exe.download");
        File.WriteAllText(original, Old);
        File.WriteAllText(staged, New);
        // 0755 (rwxr-xr-x), so the staged script can be run when the installer restarts it.
        File.SetUnixFileMode(staged, (UnixFileMode)0b111_101_101);
        // In the corrupt case the hash is taken over different text, so the staged file fails
        // verification and the original must stay untouched.
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(corrupt ? New.Replace("echo", "ecHo") : New)));
        // A real short-lived process stands as the parent. The request carries its id and start
        // time so the installer waits for that exact process.
        using var parent = Process.Start("sleep", "1");
        var request = Path.Combine(dir, "install.json");
        File.WriteAllText(request, JsonSerializer.Serialize(new UpdateInstallRequest(original, staged, sha, New.Length, parent.Id, parent.StartTime.Ticks, ["--port", "2000"], "0.40.69", 2)));

        Assert.Equal(code, UpdateInstaller.Apply(request));

        // Apply returns only after the parent has exited.
        Assert.True(parent.HasExited);
        var save = Path.Combine(dir, "save");
        if (corrupt)
        {
            Assert.Equal(Old, File.ReadAllText(original));
            Assert.Contains("0.40.69", File.ReadAllText(Path.Combine(save, "seltatra-update-error.log")));
            return;
        }
        Assert.Equal(New, File.ReadAllText(original));
        Assert.Equal(Old, File.ReadAllText(Path.Combine(save, "Seltatra Tools.previous")));
        var restarted = Path.Combine(dir, "restarted");
        // The restart runs detached, so poll for up to 5 s (50 × 100 ms).
        for (var i = 0; i < 50 && !File.Exists(restarted); i++) await Task.Delay(100);
        // echo "$@" writes the restart arguments joined by spaces, followed by a newline.
        Assert.Equal("--port 2000\n", File.ReadAllText(restarted));
    }
}
