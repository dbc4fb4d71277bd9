using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Everywhere;

/// <summary>
/// Turns the dictation keys into spoken text. One press of the keys starts
/// recording; in hold mode letting go stops it, in toggle mode a second press
/// does. The captured sound goes to the speech model, the answer to wherever
/// the cursor is.
///
/// Every step runs on one queue. The shortcut can arrive on the shortcut
/// daemon's thread, a microphone failure on the capture thread, recognition and
/// typing on their own, and two of them must not both decide the recording is
/// over.
/// </summary>
public sealed class DictationController
{
    public enum Phase
    {
        Idle,
        Listening,
        Writing
    }

    private readonly IMicrophone _microphone;
    private readonly IOwnCalls _own;
    private readonly ITextInserter _inserter;
    private readonly IIndicator _indicator;
    private readonly Func<EverywhereSettings> _settings;
    private readonly DictationOptions _options;
    private readonly Action<Exception>? _onError;

    private readonly SerialQueue _queue;

    // Read from other threads, so it is volatile.
    private volatile Phase _phase = Phase.Idle;

    // What was being listened to. A snapshot: the dropdown may change while the
    // words come back, and what went in is what comes out.
    private string _mode = "hold";
    private string? _language;

    // Tells an old recording's limit from a new one's.
    private int _recording;

    // Ends the recording on its own when the time is up.
    private CancellationTokenSource? _cap;

    // Ends the write when dictation is cancelled.
    private CancellationTokenSource? _write;

    public DictationController(
        IMicrophone microphone,
        IOwnCalls own,
        ITextInserter inserter,
        IIndicator indicator,
        Func<EverywhereSettings> settings,
        DictationOptions? options = null,
        Action<Exception>? onError = null)
    {
        _microphone = microphone;
        _own = own;
        _inserter = inserter;
        _indicator = indicator;
        _settings = settings;
        _options = options ?? new DictationOptions();
        _onError = onError;
        _queue = new SerialQueue(onError);

        // Posted to the queue so a failure is ordered against the stop and cancel that share the
        // recording.
        _microphone.Failed += message => _queue.Post(() => MicrophoneFailed(message));
    }

    public Phase Current => _phase;

    public bool Busy => _phase != Phase.Idle;

    public Task PressAsync() => _queue.Post(PressedAsync);

    public Task ReleaseAsync() => _queue.Post(ReleasedAsync);

    public Task CancelAsync() => _queue.Post(Cancelled);

    /// <summary>
    /// Waits until everything queued before this call has run.
    /// </summary>
    public Task SettledAsync() => _queue.Post(() => { });

    private async Task PressedAsync()
    {
        // A press while Writing is ignored; recording starts again only after the finally in
        // WriteAsync sets Idle.
        switch (_phase)
        {
            case Phase.Idle:
            {
                // Read on the queue, so a change of dictation mode or language
                // takes hold with the next press.
                var s = _settings();
                if (!s.DictationOn) return;
                try
                {
                    // The microphone takes whole seconds, rounded up, so 60.5 s becomes 61; the
                    // timer below ends the recording at the exact limit.
                    _microphone.Start((int)Math.Ceiling(_options.MaxRecording.TotalSeconds));
                }
                catch (MicrophoneException e)
                {
                    _indicator.Show(IndicatorKind.Error, e.Message);
                    return;
                }

                // Anything but "toggle", including empty or unknown text, counts as hold. This is
                // set only after Start succeeded, so a failed start leaves the old snapshot.
                _mode = s.DictationMode == "toggle" ? "toggle" : "hold";
                _language = string.IsNullOrWhiteSpace(s.DictationLanguage) ? null : s.DictationLanguage.Trim();

                _phase = Phase.Listening;
                _indicator.Show(IndicatorKind.Listening, "Listening…");

                _cap = new CancellationTokenSource();
                // Each recording gets its own number. A timer that fires after its recording ended
                // and a new one began finds a different number and does nothing.
                var recording = ++_recording;
                // Not awaited: awaiting would hold the queue for the whole recording and block the
                // release or second press that ends it.
                _ = CapAsync(recording, _cap.Token);
                return;
            }
            case Phase.Listening:
                // Another key press. In toggle mode it ends the recording; in
                // hold mode the keys already say so.
                if (_mode == "toggle") await StopAsync(false).ConfigureAwait(false);
                return;
        }
    }

    /// <summary>
    /// A release in toggle mode, or when nothing is recording, does nothing.
    /// </summary>
    private Task ReleasedAsync()
        => _phase == Phase.Listening && _mode == "hold" ? StopAsync(false) : Task.CompletedTask;

    private void Cancelled()
    {
        switch (_phase)
        {
            case Phase.Listening:
                _cap?.Cancel();
                _microphone.Cancel();
                _phase = Phase.Idle;
                _indicator.Hide();
                return;
            // Only the write is cancelled here; the phase returns to Idle in WriteAsync's finally,
            // once the write has really stopped.
            case Phase.Writing:
                _write?.Cancel();
                return;
        }
    }

    private void MicrophoneFailed(string message)
    {
        // A failure that arrives after the recording stopped, or during writing, is ignored.
        if (_phase != Phase.Listening) return;
        _cap?.Cancel();
        _microphone.Cancel();
        _phase = Phase.Idle;
        _indicator.Show(IndicatorKind.Error, "The microphone stopped working: " + message);
    }

    private async Task CapAsync(int recording, CancellationToken ct)
    {
        try
        {
            await Task.Delay(_options.MaxRecording, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The wait runs off the queue, and only the stop is posted. The phase and number are
        // checked again there, because the recording may have ended while the post waited.
        await _queue.Post(async () =>
        {
            if (_phase == Phase.Listening && _recording == recording) await StopAsync(true).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private Task StopAsync(bool capped)
    {
        _cap?.Cancel();
        _cap = null;

        float[] samples;
        try
        {
            samples = _microphone.Stop();
        }
        catch (MicrophoneException e)
        {
            // No samples and no write, so the phase goes straight back to Idle.
            _phase = Phase.Idle;
            _indicator.Show(IndicatorKind.Error, e.Message);
            return Task.CompletedTask;
        }

        // Samples are counted at 16000 a second: with MinSeconds 0.3, fewer than 4800 is too
        // short.
        if (samples.Length < _options.MinSeconds * Wav.SampleRate)
        {
            _phase = Phase.Idle;
            _indicator.Show(IndicatorKind.Notice, _mode == "hold"
                ? "Too short. Keep the keys down while you speak."
                : "Too short. Speak, then press the keys again.");
            return Task.CompletedTask;
        }

        _phase = Phase.Writing;
        _indicator.Show(IndicatorKind.Writing, capped
            ? "Writing… (stopped at the " + (int)_options.MaxRecording.TotalSeconds + " second limit)"
            : "Writing…");

        var write = new CancellationTokenSource();
        _write = write;
        // Not awaited, so the queue stays free for a cancel while the model works. The phase stays
        // Writing until the finally below.
        _ = WriteAsync(samples, _language, write);
        return Task.CompletedTask;
    }

    private async Task WriteAsync(float[] samples, string? language, CancellationTokenSource write)
    {
        try
        {
            OwnResult result;
            try
            {
                result = await _own.TranscribeAsync(samples, language, write.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _indicator.Hide();
                return;
            }

            // A cancel that comes after the answer still stops the text from being typed.
            write.Token.ThrowIfCancellationRequested();

            if (!result.Ok)
            {
                // The model's own message, when it gave one.
                _indicator.Show(IndicatorKind.Error, result.Error ?? "The speech model did not answer.");
                return;
            }

            var text = result.Text.Trim();
            if (text.Length == 0)
            {
                _indicator.Show(IndicatorKind.Notice, "Heard nothing. Speak closer to the microphone and try again.");
                return;
            }

            await _inserter.InsertAsync(text, write.Token).ConfigureAwait(false);
            _indicator.Hide();
        }
        catch (OperationCanceledException)
        {
            // Cancelled. Nothing to say.
            _indicator.Hide();
        }
        catch (InsertException e)
        {
            // Not the user's fault: nothing had keyboard focus, or there is no
            // tool on this system that can type the text.
            _indicator.Show(IndicatorKind.Error, "The text could not be typed: " + e.Message);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Anything else is a wallet bug, not the model's. Record what it
            // was, which the message below cannot say.
            _onError?.Invoke(e);
            _indicator.Show(IndicatorKind.Error, "Dictation failed (" + e.GetType().Name + "). The wallet's error log has the details.");
        }
        finally
        {
            // Back on the queue, so a press arriving at the end of the writing
            // is not lost.
            await _queue.Post(() =>
            {
                // Cleared only if it still holds this write's source.
                if (ReferenceEquals(_write, write)) _write = null;
                _phase = Phase.Idle;
                // Disposed on the queue after it is cleared, so Cancelled, which runs on the same
                // queue, never reaches a disposed source.
                write.Dispose();
            }).ConfigureAwait(false);
        }
    }
}
