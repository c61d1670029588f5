// Stand-in for Windows speech and the sound device (Windows.Media), compiled only into the net10.0 build
// of the program. espeak-ng is the voice: AllVoices lists one French voice when espeak-ng is on PATH and
// none otherwise, so DbmVoice reports that no French voice is installed, as on a Windows machine without
// one. SynthesizeTextToStreamAsync has espeak-ng speak the text into a WAV. MediaPlayer stands in for the
// sound device: each sound it plays is written as a WAV file into the folder SELTATRA_SOUND_DIR names
// (by default "seltatra-sounds" under the system temp folder), then it reports that the sound ended.
using System.Diagnostics;
using System.Text;

namespace Windows.Media.SpeechSynthesis
{
    public sealed class VoiceInformation
    {
        public string Language { get; init; } = "";
        public string DisplayName { get; init; } = "";
    }

    public sealed class SpeechSynthesisStream : MemoryStream
    {
        public SpeechSynthesisStream(byte[] wav) : base(wav) { }
        public string ContentType { get; init; } = "audio/wav";
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        public static IReadOnlyList<VoiceInformation> AllVoices { get; } =
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Any(dir => File.Exists(Path.Combine(dir, "espeak-ng")))
                ? [new VoiceInformation { Language = "fr-FR", DisplayName = "espeak-ng français" }]
                : [];

        public VoiceInformation? Voice { get; set; }

        public async Task<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            // The text goes in on standard input, so a phrase that starts with '-' is not read as an
            // option; -w writes a WAV whose header holds the real lengths, which --stdout cannot.
            var file = Path.Combine(Path.GetTempPath(), $"espeak-{Guid.NewGuid():N}.wav");
            try
            {
                var start = new ProcessStartInfo("espeak-ng") { RedirectStandardInput = true, StandardInputEncoding = new UTF8Encoding(false) };
                foreach (var argument in new[] { "-v", "fr", "-w", file })
                    start.ArgumentList.Add(argument);
                using var process = Process.Start(start)!;
                await process.StandardInput.WriteAsync(text);
                process.StandardInput.Close();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0 || !File.Exists(file))
                    throw new IOException($"espeak-ng exited with code {process.ExitCode}.");
                return new SpeechSynthesisStream(await File.ReadAllBytesAsync(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        public void Dispose() { }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSource : IDisposable
    {
        internal Stream Stream { get; private init; } = Stream.Null;
        public static MediaSource CreateFromStream(Stream stream, string contentType) => new() { Stream = stream };
        public void Dispose() { }
    }
}

namespace Windows.Media.Playback
{
    public sealed class MediaPlayer : IDisposable
    {
        static int played;

        public double Volume { get; set; }
        public Windows.Media.Core.MediaSource? Source { get; set; }
        public event EventHandler<object>? MediaEnded;
        public event EventHandler<object>? MediaFailed;

        /// <summary>
        /// Writes the whole sound to its file at once, so it has ended when Play returns. The file holds
        /// the sound as synthesized; Volume is kept for the caller but not applied to it.
        /// </summary>
        public void Play()
        {
            try
            {
                var folder = Environment.GetEnvironmentVariable("SELTATRA_SOUND_DIR") is { Length: > 0 } named
                    ? named : Path.Combine(Path.GetTempPath(), "seltatra-sounds");
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref played)}.wav");
                var stream = Source?.Stream ?? throw new InvalidOperationException("No sound to play.");
                stream.Position = 0;
                using (var output = File.Create(file + ".tmp"))
                    stream.CopyTo(output);
                File.Move(file + ".tmp", file, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                MediaFailed?.Invoke(this, ex);
                return;
            }
            MediaEnded?.Invoke(this, this);
        }

        // Play has already finished by the time anyone can pause, so there is nothing to stop.
        public void Pause() { }

        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>Holds the namespace that DbmVoice imports for the Windows stream extensions.</summary>
    internal static class WindowsRuntimeNamespace { }
}
