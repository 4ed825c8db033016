using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Speech.Synthesis;
using System.Linq;

namespace PdfApp.Views;

// Reads document text with the Windows machine's own TTS voices — fully offline.
// Arabic is detected and read with an Arabic voice when one is installed.
[SupportedOSPlatform("windows")]
sealed class ReadAloud : IDisposable
{
    readonly SpeechSynthesizer _synth = new();
    CancellationTokenSource? _reading;
    TaskCompletionSource? _spoken;
    Prompt? _speaking;

    public ReadAloud()
    {
        _synth.SetOutputToDefaultAudioDevice();
        // Only the prompt now speaking completes the wait, so a late completion from a cancelled
        // prompt is ignored.
        _synth.SpeakCompleted += (_, e) => { if (e.Prompt == _speaking) _spoken?.TrySetResult(); };
    }

    // Fires when the reading starts/stops/pauses, so the UI can show its state
    public event EventHandler? Changed;
    public bool Active => _reading != null;
    public bool Paused => _synth.State == SynthesizerState.Paused;

    // -10 (slowest) .. 10 (fastest)
    public int Rate
    {
        get => _synth.Rate;
        set => _synth.Rate = Math.Clamp(value, -10, 10);
    }

    // Reads pages first..last in order. `starting` is called with each page as it's
    // about to be spoken, so the caller can follow along. `noVoice` is called with
    // the language code when no installed voice can read a page's text.
    // Returns false if nothing was read.
    public async Task<bool> ReadPagesAsync(
        int first, int last, Func<int, Task<string>> pageText,
        Action<int> starting, Action<string> noVoice)
    {
        Stop();
        // Kept in a local so the finally block can tell whether a newer reading has since replaced
        // it.
        var reading = _reading = new CancellationTokenSource();
        Changed?.Invoke(this, EventArgs.Empty);
        bool readSomething = false;
        try
        {
            for (int page = first; page <= last && !reading.IsCancellationRequested; page++)
            {
                string text = await pageText(page);
                // Blank pages are passed over without calling starting or counting as read.
                if (string.IsNullOrWhiteSpace(text) || reading.IsCancellationRequested)
                    continue;
                starting(page);
                readSomething = true;
                await SpeakAsync(text, noVoice, reading.Token);
            }
        }
        finally
        {
            // A later call has already stopped this one and installed its own source, which must
            // not be cleared.
            if (ReferenceEquals(_reading, reading))
            {
                _reading = null;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        return readSomething;
    }

    // Convenience for a single piece of text
    public Task ReadTextAsync(string text, Action<string> noVoice)
        => ReadPagesAsync(0, 0, page => Task.FromResult(page == 0 ? text : ""), _ => { }, noVoice);

    public void PauseOrResume()
    {
        if (!Active) return;
        if (Paused) _synth.Resume(); else _synth.Pause();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        if (_reading == null) return;
        _reading.Cancel();
        // Resumes first, or the synthesizer would stay paused for the next reading.
        if (Paused) _synth.Resume();
        _synth.SpeakAsyncCancelAll();
        // Releases the awaiting SpeakAsync at once.
        _spoken?.TrySetResult();
    }

    async Task SpeakAsync(string text, Action<string> noVoice, CancellationToken cancel)
    {
        ChooseVoice(text, noVoice);
        // Continuations run asynchronously, so completing this from the event or Stop doesn't run
        // the read loop inline.
        _spoken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _speaking = _synth.SpeakAsync(text);
        using (cancel.Register(() => _spoken.TrySetResult()))
            await _spoken.Task;
    }

    // Arabic text needs an Arabic voice — none of the other ones can pronounce
    // it. Any other text gets the first installed voice that isn't Arabic.
    void ChooseVoice(string text, Action<string> noVoice)
    {
        // Arabic when over a quarter of the characters are in the Arabic block: 40 characters need
        // 11 or more.
        bool arabic = text.Count(c => c is >= '\u0600' and <= '\u06FF') > text.Length / 4;

        var voices = _synth.GetInstalledVoices()
            .Where(v => v.Enabled)
            .Select(v => v.VoiceInfo)
            .ToList();
        var voice = arabic
            ? voices.FirstOrDefault(static v => v.Culture?.TwoLetterISOLanguageName == "ar")
            : voices.FirstOrDefault(static v => v.Culture?.TwoLetterISOLanguageName != "ar");
        // With no fitting voice, non-Arabic text is spoken in the current voice without a notice.
        if (voice == null)
        {
            if (arabic) noVoice(Localization.Loc.Arabic);
            return;
        }
        if (voice.Name != null && voice.Name != _synth.Voice?.Name)
            _synth.SelectVoice(voice.Name);
    }

    public void Dispose()
    {
        Stop();
        _synth.Dispose();
    }
}
