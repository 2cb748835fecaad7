/*
 * Wraps the System.Speech dictation recognizer for two uses: transcribing a finished WAV buffer,
 * and live captions fed from recording. Both build an engine with a dictation grammar in
 * CreateEngine and drive it with RecognizeAsync, which turns the engine's completion event into a
 * task and stops the engine on cancellation. For captions, PcmFeed is the thread-safe hand-off
 * from recorder to engine. FeedStream turns it into the blocking stream the engine reads, which
 * ends when the feed is completed. Installed recognizer cultures are looked up once, on first use.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Text;

namespace Zendalin.Platform;

/// <summary>
/// Windows 自带的语音识别器(本机、离线):短录音的离线听写,与录音期间的实时字幕。
/// 本机没有某种语言的识别器时 <see cref="ResolveCulture"/> 返回 null,调用方改用 <see cref="WindowsSpeechPacks"/>。
/// </summary>
public static class WindowsLocalSpeech
{
    /// <summary>
    /// An enumeration failure becomes an empty list, so every later ResolveCulture returns null.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> Recognizers = new(InstalledRecognizers);

    /// <summary>
    /// 本机能识别这种语言的识别器的区域名:先找同名的,再找同一语言(如 en-AU → en-US)的;没有是 null。
    /// </summary>
    public static string? ResolveCulture(string culture)
    {
        CultureInfo requested;
        try
        {
            // An unknown culture name cannot match any recognizer.
            requested = CultureInfo.GetCultureInfo(culture);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }

        var installed = Recognizers.Value;
        // Exact name first, ignoring case, then SameLanguage; e.g. requested en-AU and installed
        // en-US share the parent en.
        return installed.FirstOrDefault(name => string.Equals(name, requested.Name, StringComparison.OrdinalIgnoreCase))
            ?? installed.FirstOrDefault(name => SameLanguage(CultureInfo.GetCultureInfo(name), requested));
    }

    /// <summary>把一段 WAV(PCM16)整段听写成文字;识别不出是空串。</summary>
    public static Task<string> TranscribeAsync(byte[] wav, string culture, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(wav);
        // Runs on the thread pool; RecognizeAsync returns once the engine reaches the end of the
        // stream.
        return Task.Run(async () =>
        {
            using var engine = CreateEngine(culture);
            using var input = new MemoryStream(wav, writable: false);
            engine.SetInputToWaveStream(input);
            var phrases = new List<string>();
            // Recognized phrases are collected in order; hypotheses are ignored here.
            engine.SpeechRecognized += (_, e) => phrases.Add(e.Result.Text);
            await RecognizeAsync(engine, ct).ConfigureAwait(false);
            // Joined with the culture's separator, so nothing recognized yields an empty string.
            return string.Join(Joiner(culture), phrases);
        }, ct);
    }

    /// <summary>
    /// 实时字幕:边收 <paramref name="feed"/> 里的录音边识别,每有新结果就把到此为止的整句字幕交给
    /// <paramref name="onCaption"/>。<see cref="PcmFeed.Complete"/> 后识别完剩下的就结束。
    /// </summary>
    public static async Task CaptionAsync(string culture, PcmFeed feed, Action<string> onCaption, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(onCaption);

        // 采样率以第一段录音为准,所以等它到了再接上识别器。
        var first = await Task.Run(() => feed.Take(ct), ct).ConfigureAwait(false);
        if (first == null)
        {
            return;
        }

        using var engine = CreateEngine(culture);
        // The first chunk has already been taken from the feed, so it is passed to FeedStream
        // directly.
        engine.SetInputToAudioStream(new FeedStream(feed, first, ct),
            new SpeechAudioFormatInfo(feed.SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
        var joiner = Joiner(culture);
        // Holds only finalized text; hypotheses are shown on top of it without being saved.
        var committed = new StringBuilder();
        // E.g. with "hello" committed, the hypothesis "wor" shows "hello wor"; a later recognized
        // "world" commits "hello world".
        engine.SpeechHypothesized += (_, e) => onCaption(Append(committed.ToString(), e.Result.Text, joiner));
        engine.SpeechRecognized += (_, e) =>
        {
            var text = Append(committed.ToString(), e.Result.Text, joiner);
            committed.Clear().Append(text);
            onCaption(text);
        };
        await RecognizeAsync(engine, ct).ConfigureAwait(false);
    }

    private static SpeechRecognitionEngine CreateEngine(string culture)
    {
        // The constructor needs an installed recognizer for this culture; ResolveCulture returns a
        // name that has one.
        var engine = new SpeechRecognitionEngine(CultureInfo.GetCultureInfo(culture));
        try
        {
            engine.LoadGrammar(new DictationGrammar());
            return engine;
        }
        catch
        {
            // The caller never receives the engine if the grammar fails to load, so it is disposed
            // here.
            engine.Dispose();
            throw;
        }
    }

    /// <summary>连续识别到输入结束;取消时叫停识别器。</summary>
    private static async Task RecognizeAsync(SpeechRecognitionEngine engine, CancellationToken ct)
    {
        // Continuations run asynchronously, so awaiting code does not resume inside the engine's
        // event handler.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before recognition starts, so completion cannot be missed.
        engine.RecognizeCompleted += (_, e) =>
        {
            if (e.Error != null)
            {
                done.TrySetException(e.Error);
            }
            else if (e.Cancelled)
            {
                done.TrySetCanceled(ct);
            }
            else
            {
                done.TrySetResult();
            }
        };
        // Cancelling the token stops the engine, RecognizeCompleted then reports Cancelled and the
        // task is cancelled; disposing the registration detaches this once recognition ends.
        using var registration = ct.Register(engine.RecognizeAsyncCancel);
        // Multiple mode keeps recognizing phrase after phrase until the input ends or recognition
        // is cancelled.
        engine.RecognizeAsync(RecognizeMode.Multiple);
        await done.Task.ConfigureAwait(false);
    }

    private static IReadOnlyList<string> InstalledRecognizers()
    {
        try
        {
            return SpeechRecognitionEngine.InstalledRecognizers().Select(r => r.Culture.Name).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// a is an installed culture and b the requested one. They match if a's parent is b's parent or
    /// b itself; a parent with an empty name never matches.
    /// </summary>
    private static bool SameLanguage(CultureInfo a, CultureInfo b) =>
        a.Parent.Name.Length > 0 && (a.Parent.Name == b.Parent.Name || a.Parent.Name == b.Name);

    // 中文、日文的句子之间不加空格。
    private static string Joiner(string culture) =>
        CultureInfo.GetCultureInfo(culture).TwoLetterISOLanguageName is "zh" or "ja" ? "" : " ";

    /// <summary>
    /// With nothing committed yet, the text is taken without a leading joiner.
    /// </summary>
    private static string Append(string committed, string text, string joiner) =>
        committed.Length == 0 ? text : committed + joiner + text;

    /// <summary>
    /// 录音到字幕识别器的一条管道:录音线程 <see cref="Offer"/>,识别器在自己的线程上读;
    /// <see cref="Complete"/> 后读完剩下的就到头。
    /// </summary>
    public sealed class PcmFeed : IDisposable
    {
        /// <summary>
        /// Unbounded queue, so Offer never blocks the recording thread.
        /// </summary>
        private readonly BlockingCollection<byte[]> _chunks = new();
        private int _sampleRate;

        public int SampleRate => Volatile.Read(ref _sampleRate);

        /// <summary>送进一段 16 位单声道 PCM。采样率以第一段为准,之后别的采样率的段接不进同一条流,丢掉。</summary>
        public void Offer(byte[] pcm16, int sampleRateHz)
        {
            if (pcm16.Length == 0 || sampleRateHz <= 0)
            {
                return;
            }

            // The first positive rate is set atomically and wins; e.g. after a 16000 Hz first
            // chunk, a 48000 Hz chunk is dropped.
            var rate = Interlocked.CompareExchange(ref _sampleRate, sampleRateHz, 0);
            if (rate != 0 && rate != sampleRateHz)
            {
                return;
            }

            try
            {
                // Adding after Complete or Dispose throws; such chunks are dropped silently.
                _chunks.TryAdd(pcm16);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
            {
            }
        }

        /// <summary>不会再有录音了。</summary>
        public void Complete()
        {
            try
            {
                _chunks.CompleteAdding();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            // Completes first, so a blocked Take wakes before the collection is disposed.
            Complete();
            _chunks.Dispose();
        }

        /// <summary>等下一段录音;到头或取消时是 null。</summary>
        public byte[]? Take(CancellationToken ct)
        {
            try
            {
                // Blocks until a chunk arrives; returns false once adding is complete and the
                // queue is empty.
                return _chunks.TryTake(out var chunk, Timeout.Infinite, ct) ? chunk : null;
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return null;
            }
        }
    }

    /// <summary>把 <see cref="PcmFeed"/> 接成识别器读的流:读不到时等,到头返回 0。</summary>
    private sealed class FeedStream(PcmFeed feed, byte[] first, CancellationToken ct) : Stream
    {
        /// <summary>
        /// Starts with the chunk CaptionAsync already took from the feed.
        /// </summary>
        private byte[]? _chunk = first;
        private int _offset;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        // 识别器会问长度与位置;一条没有尽头的流两者都无从说起。
        public override long Length => -1;

        /// <summary>
        /// Reports 0 and ignores sets; with CanSeek false the stream has no real position.
        /// </summary>
        public override long Position
        {
            get => 0;
            set { }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Refills when the current chunk is used up; a null from Take means the feed ended or
            // was cancelled, reported as 0 bytes read.
            while (_chunk == null || _offset == _chunk.Length)
            {
                _chunk = feed.Take(ct);
                _offset = 0;
                if (_chunk == null)
                {
                    return 0;
                }
            }

            // Copies at most the rest of the current chunk, so one Read never spans two chunks;
            // e.g. a 3200-byte chunk read with count 4096 returns 3200.
            var n = Math.Min(count, _chunk.Length - _offset);
            Buffer.BlockCopy(_chunk, _offset, buffer, offset, n);
            _offset += n;
            return n;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => 0;

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
