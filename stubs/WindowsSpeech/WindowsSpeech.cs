// Stand-in for Windows speech (Windows.Media), compiled only into the net10.0 build of the program.
// These machines have no Windows voices: AllVoices is empty, so DbmVoice reports that no French voice
// is installed, exactly as on a Windows machine without one. Nothing here speaks or plays.
namespace Windows.Media.SpeechSynthesis
{
    public sealed class VoiceInformation
    {
        public string Language { get; init; } = "";
        public string DisplayName { get; init; } = "";
    }

    public sealed class SpeechSynthesisStream : MemoryStream
    {
        public string ContentType { get; init; } = "audio/wav";
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        public static IReadOnlyList<VoiceInformation> AllVoices { get; } = [];
        public VoiceInformation? Voice { get; set; }
        public Task<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text) =>
            throw new PlatformNotSupportedException("Windows speech is not available here.");
        public void Dispose() { }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSource : IDisposable
    {
        public static MediaSource CreateFromStream(Stream stream, string contentType) =>
            throw new PlatformNotSupportedException("Windows media playback is not available here.");
        public void Dispose() { }
    }
}

namespace Windows.Media.Playback
{
    public sealed class MediaPlayer : IDisposable
    {
        public double Volume { get; set; }
        public Windows.Media.Core.MediaSource? Source { get; set; }
        public event EventHandler<object>? MediaEnded;
        public event EventHandler<object>? MediaFailed;
        public void Play() => MediaFailed?.Invoke(this, this);
        public void Pause() => MediaEnded?.Invoke(this, this);
        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>Holds the namespace that DbmVoice imports for the Windows stream extensions.</summary>
    internal static class WindowsRuntimeNamespace { }
}
