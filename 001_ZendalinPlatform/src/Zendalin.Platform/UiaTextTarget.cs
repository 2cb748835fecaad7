/*
 * Holds the shared state of the partial class: the timeouts from the constructor, the delivery
 * gate, and the last-attempt diagnostics. Reads, deliveries and background restores write those
 * diagnostics, and the public properties expose them. Fields written from background tasks are
 * volatile; the two counters are changed with Interlocked and read with Volatile.Read.
 */
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

/// <summary>
/// Reads / delivers text from the focused UI Automation element.
///
/// Read order: UIA TextPattern → UIA ValuePattern. Returns null when nothing readable.
///
/// Delivery writes the text to the clipboard, injects Ctrl+V with SendInput and restores
/// the original clipboard in the background. Clipboard work runs on a short-lived STA thread;
/// UIA reads run on the thread pool behind a bounded wait.
/// </summary>
public sealed partial class UiaTextTarget : ITextTarget
{
    private readonly TimeSpan _readTimeout;
    private readonly TimeSpan _clipboardRestoreDelay;
    /// <summary>
    /// One permit. Delivery, the Ctrl+C selection probe and a background restore each hold it, and
    /// ReadClipboardText refuses to read while it is taken.
    /// </summary>
    private readonly SemaphoreSlim _deliveryGate = new(1, 1);

    /// <summary>
    /// Each _last* field describes only the most recent attempt and is overwritten by the next one.
    /// </summary>
    private volatile string? _lastError;
    private volatile UiaReadSource _lastReadSource;
    private volatile int _lastReadChars;
    private volatile int _lastReadMillis;
    private volatile FocusWritability _lastFocusWritability;
    private int _readTimeoutCount;
    private volatile string _lastFocusDescription = "（还没读过）";
    private volatile int _lastFocusProcessId;
    private volatile bool _lastFocusIsOwnProcess;
    private volatile FocusProbeKind _lastFocusProbe = FocusProbeKind.Unknown;
    private volatile int _lastModifierWaitMillis;
    private volatile string _lastHeldModifiers = "";
    private volatile string _lastForegroundProcess = "?";
    private volatile string _lastForegroundClass = "?";
    private volatile bool _lastForegroundIsOwn;
    private volatile bool _lastForegroundChanged;
    private volatile bool _lastTargetAbovePrivilege;
    private volatile string _lastClipboardDecision = "?";
    private volatile int _lastSendInputError;
    private volatile int _lastTotalMs;
    private volatile bool _hasDeliveryOutcome;
    private volatile TextDeliveryOutcome _lastDeliveryOutcome;
    private volatile int _lastDeliveredChars;
    /// <summary>
    /// -1 means SendInput was not called in this delivery.
    /// </summary>
    private volatile int _lastSendInputCount = -1;
    private volatile bool _lastClipboardWriteVerified;
    private volatile ClipboardRestoreState _lastClipboardRestore;
    private volatile string _lastOriginalClipboardFormats = "（还没投递过）";
    private volatile string? _lastClipboardVerifyError;
    private volatile string? _lastInsertionCheck;
    private int _clipboardRetryCount;
    private Action<DeliveryTrace>? _traceSink;
    private Func<CancellationToken, Task<string?>>? _dictateLearningReader;
    private Func<CancellationToken, Task<string?>>? _dictateLearningFinalReader;
    private Func<Task>? _beforeVoicePaste;

    /// <summary>
    /// Null arguments take DefaultReadTimeout and DefaultClipboardRestoreDelay.
    /// </summary>
    public UiaTextTarget(TimeSpan? readTimeout = null, TimeSpan? clipboardRestoreDelay = null)
    {
        _readTimeout = readTimeout ?? DefaultReadTimeout;
        _clipboardRestoreDelay = clipboardRestoreDelay ?? DefaultClipboardRestoreDelay;
    }

    public Action<DeliveryTrace>? TraceSink
    {
        get => _traceSink;
        set => _traceSink = value;
    }

    // Last-attempt diagnostics (for the capsule's Copy debug report).
    public string? LastError => _lastError;
    public UiaReadSource LastReadSource => _lastReadSource;
    public int LastReadChars => _lastReadChars;
    public int LastReadMillis => _lastReadMillis;
    public FocusWritability LastFocusWritability => _lastFocusWritability;
    public int ReadTimeoutCount => Volatile.Read(ref _readTimeoutCount);
    public string LastFocusDescription => _lastFocusDescription;
    public int LastFocusProcessId => _lastFocusProcessId;
    public bool LastFocusIsOwnProcess => _lastFocusIsOwnProcess;
    public FocusProbeKind LastFocusProbe => _lastFocusProbe;
    public int LastModifierWaitMillis => _lastModifierWaitMillis;
    public string LastForegroundProcess => _lastForegroundProcess;
    public bool LastForegroundIsOwn => _lastForegroundIsOwn;
    public bool LastForegroundChanged => _lastForegroundChanged;
    public bool LastTargetAbovePrivilege => _lastTargetAbovePrivilege;
    /// <summary>
    /// Null until a delivery has first reached Deliver.
    /// </summary>
    public TextDeliveryOutcome? LastDeliveryOutcome => _hasDeliveryOutcome ? _lastDeliveryOutcome : null;
    public int LastDeliveredChars => _lastDeliveredChars;
    public int LastSendInputCount => _lastSendInputCount;
    public bool LastClipboardWriteVerified => _lastClipboardWriteVerified;
    public ClipboardRestoreState LastClipboardRestore => _lastClipboardRestore;
    public string LastOriginalClipboardFormats => _lastOriginalClipboardFormats;
    public string? LastClipboardVerifyError => _lastClipboardVerifyError;
    public int ClipboardRetryCount => Volatile.Read(ref _clipboardRetryCount);
    public string? LastInsertionCheck => _lastInsertionCheck;
}
