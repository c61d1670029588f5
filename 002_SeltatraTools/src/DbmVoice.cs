/*
 * Speaks short texts aloud with an installed French Windows voice, one at a time and in arrival
 * order. Callers add items through Enqueue, which ignores repeated ids and refuses items once the
 * eight-slot channel is full. A single background loop, started by the constructor, reads the
 * channel, synthesizes each text and plays it. SetFight changes the current fight: it bumps a
 * generation counter and cancels the per-fight token, so items queued for the old fight are
 * skipped and any playing audio stops. The loop records errors under the shared lock for Status to
 * report, and Dispose stops the loop and waits briefly for it.
 */
using System.Threading.Channels;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace Seltatra.Tools;

/// <summary>
/// Snapshot returned by Status; Error is the missing-voice message when no French voice exists,
/// otherwise the latest recent playback error.
/// </summary>
internal sealed record DbmVoiceState(bool Available, string? Voice, string? Error, string? LastFailedId);

/// Ordered speech queue bound to one Authentic encounter.
internal sealed class DbmVoice : IDisposable
{
    /// <summary>
    /// Holds at most eight items, and Enqueue uses TryWrite, so a full queue makes it return false
    /// instead of waiting. Each item carries its enqueue time and the generation it was queued
    /// under.
    /// </summary>
    private readonly Channel<(string Id, string Text, int Volume, long Queued, int Generation)> queue = Channel.CreateBounded<(string Id, string Text, int Volume, long Queued, int Generation)>(new BoundedChannelOptions(8)
    { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
    private readonly Task worker;
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Ids accepted during the current fight; SetFight clears it, so the same id can be spoken
    /// again in a later fight.
    /// </summary>
    private readonly HashSet<string> accepted = [];
    private readonly object gate = new();
    /// <summary>
    /// Replaced on each fight change; its token stops synthesis and playback of items belonging to
    /// that fight.
    /// </summary>
    private CancellationTokenSource encounter = new();
    private string? fight;
    private int generation;
    private string? lastError;
    private long lastErrorAt;
    private string? lastFailedId;

    internal DbmVoice() => worker = Task.Run(Run);

    private static VoiceInformation? French()
    {
        try
        {
            // Prefers an exact fr-FR voice, then any voice whose language starts with fr-; a
            // failure while listing voices counts as no voice.
            return SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Language.Equals("fr-FR", StringComparison.OrdinalIgnoreCase))
                   ?? SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Language.StartsWith("fr-", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    internal DbmVoiceState Status()
    {
        var voice = French();
        // An error is shown for 10 seconds after it happened, then cleared. The worker writes the
        // error and its time under the same lock, so a fresh error is never cleared by an old time.
        lock (gate)
        {
            if (lastError != null && Environment.TickCount64 - lastErrorAt > 10_000)
                lastError = null;
            return new DbmVoiceState(voice != null, voice?.DisplayName, voice == null ? "Aucune voix française Windows installée." : lastError, lastFailedId);
        }
    }

    internal void SetFight(string? id)
    {
        CancellationTokenSource old;
        lock (gate)
        {
            // Setting the same fight again does nothing, so repeated calls keep the accepted ids
            // and queued items.
            if (fight == id)
                return;
            fight = id;
            generation++;
            accepted.Clear();
            lastFailedId = null;
            old = encounter;
            encounter = new CancellationTokenSource();
        }
        // Cancelled after the lock is released, which pauses any item still playing for the
        // previous fight.
        old.Cancel();
    }

    internal bool Enqueue(string id, string text, int volume)
    {
        // Returns false without queuing when no French voice exists, when the text is empty or
        // longer than 500 characters, or when the volume is outside 0 to 100.
        if (French() is null || text.Length is < 1 or > 500 || volume is < 0 or > 100)
            return false;
        lock (gate)
        {
            // A repeated id reports success without queuing a second copy, while an id refused
            // because the queue was full is not recorded and can be retried.
            if (accepted.Contains(id))
                return true;
            if (!queue.Writer.TryWrite((id, text, volume, Environment.TickCount64, generation)))
                return false;
            accepted.Add(id);
            return true;
        }
    }

    private async Task Run()
    {
        try
        {
            await foreach (var item in queue.Reader.ReadAllAsync(stopping.Token))
            {
                CancellationToken cancel;
                lock (gate)
                {
                    // Drops items from an earlier fight and items queued more than 2.5 seconds
                    // ago. For example, an item queued at tick 1000 and read at tick 3600 is 2600
                    // ms old and is skipped.
                    if (item.Generation != generation || Environment.TickCount64 - item.Queued > 2500)
                        continue;
                    cancel = encounter.Token;
                }
                try
                {
                    var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var voice = French();
                    if (voice == null)
                    {
                        lock (gate)
                        {
                            lastError = "Voix française Windows indisponible.";
                            lastFailedId = item.Id;
                            lastErrorAt = Environment.TickCount64;
                        }
                        continue;
                    }
                    using var synth = new SpeechSynthesizer { Voice = voice };
                    using var stream = await synth.SynthesizeTextToStreamAsync(item.Text);
                    // Synthesis takes time, so the cancellation and age checks are repeated before
                    // anything is played.
                    if (cancel.IsCancellationRequested || Environment.TickCount64 - item.Queued > 2500)
                        continue;
                    using var source = MediaSource.CreateFromStream(stream, stream.ContentType);
                    using var player = new MediaPlayer { Volume = item.Volume / 100d, Source = source };
                    // Cancelling the fight pauses the player and clears its source, and any
                    // exception from doing so is swallowed.
                    using var registration = cancel.Register(() => { try { player.Pause(); player.Source = null; } catch { } });
                    player.MediaEnded += (_, _) => finished.TrySetResult(true);
                    player.MediaFailed += (_, _) => finished.TrySetResult(false);
                    if (cancel.IsCancellationRequested)
                        continue;
                    player.Play();
                    // Waits for the end or failure event for at most 12 seconds. A cancelled delay
                    // ends the wait early without throwing, and the check below then skips error
                    // reporting.
                    var completed = await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromSeconds(12), cancel));
                    if (cancel.IsCancellationRequested)
                        continue;
                    // Only the ended event counts as success, and success clears any earlier
                    // error. A failure event or the 12-second timeout records the error text.
                    var failure = completed == finished.Task && await finished.Task ? null : "La lecture vocale Windows a échoué ou expiré.";
                    lock (gate)
                    {
                        lastError = failure;
                        if (lastError != null)
                        {
                            lastFailedId = item.Id;
                            lastErrorAt = Environment.TickCount64;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Exceptions that happen after a fight change are not reported.
                    if (!cancel.IsCancellationRequested)
                    {
                        lock (gate)
                        {
                            lastError = $"Lecture vocale Windows impossible : {ex.GetType().Name}";
                            lastFailedId = item.Id;
                            lastErrorAt = Environment.TickCount64;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Stops the reader loop and current playback, completes the writer, then waits up to one
        // second for the loop before disposing the stop source.
        stopping.Cancel();
        lock (gate)
            encounter.Cancel();
        queue.Writer.TryComplete();
        try
        {
            worker.Wait(1000);
        }
        catch
        {
        }
        stopping.Dispose();
    }
}
