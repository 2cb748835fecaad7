using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Knowledge;

namespace Zendalin.Core.Pages;

/// <summary>
/// The model behind the "已复制" result card, lifted into a pure value so the card's construction rules are
/// unit testable.
///
/// Pure: no UI, no clipboard — the window owns 复制/关闭 and pastes nothing. (The card CLOSES itself the moment
/// the user starts a NEW session — see <see cref="ShouldDismiss(DictateSessionState)"/>.)
/// </summary>
public sealed record CopiedResultCardState(string Text) {
    /// <summary>The card's title: the 听写 title by default; Ask cards replace it via
    /// <see cref="CardTitle"/>.</summary>
    public string Heading { get; init; } = CardTitle(HotkeyAction.Dictate);

    /// <summary>Derivable via <see cref="DetailFor"/>; <c>null</c> for the common cases.</summary>
    public string? Detail { get; init; }

    /// <summary>True when the card's text was plain-COPIED (not inserted into a field despite a hotkey).</summary>
    public bool IsPlainCopy { get; init; } = true;

    /// <summary>True while this card MIRRORS a take still being uploaded. Plain-copied cards default to false.</summary>
    public bool IsGenerating { get; init; }

    /// <summary>True when the result is ALSO on the clipboard — taken from the dictate session's
    /// <c>StreamedToCard</c>; false unless set.</summary>
    public bool CopiesToClipboard { get; init; }

    /// <summary>The knowledge-sources caption line of an Ask card; <c>null</c> hides it.</summary>
    public string? SourcesLine { get; init; }

    /// <summary>The knowledge-sources detail of an Ask card; <c>null</c> hides it.</summary>
    public string? SourcesDetail { get; init; }

    /// <summary>The shared 已复制 title.</summary>
    public static string Title => L.T("已复制");

    /// <summary>The per-action title: 听写 / 翻译, else 说说.</summary>
    public static string CardTitle(HotkeyAction? action)
        => action switch { HotkeyAction.Dictate => L.T("听写"), HotkeyAction.Translate => L.T("翻译"), _ => L.T("说说") };

    /// <summary>The COPIED card's headline — why these words aren't in the field. One headline per reason;
    /// the shared <see cref="Title"/> for <see cref="CopiedCardReason.NoInputField"/> and any other reason.</summary>
    public static string HeadingFor(CopiedCardReason reason) => reason switch {
        CopiedCardReason.OriginalChanged => L.T("原文已变化，请复制结果后粘贴"),
        CopiedCardReason.MayBeIncomplete => L.T("结果可能不完整，先看一眼再决定"),
        _ => Title // NoInputField (and any unknown) — the shared 已复制
    };

    /// <summary>The COPIED card's detail line per <see cref="CopiedCardReason"/> — the reason's headline;
    /// <c>null</c> only for <see cref="CopiedCardReason.NoInputField"/>.</summary>
    public static string? DetailFor(CopiedCardReason reason)
        => reason == CopiedCardReason.NoInputField ? null : HeadingFor(reason);

    /// <summary>The card for a dictate session: a take still uploading mirrors its streaming text as a generating
    /// card; otherwise an idle session whose text was copied shows that text.</summary>
    public static CopiedResultCardState? From(DictateSessionState state) {
        // A take STILL UPLOADING mirrors its streaming text; it is not a plain copy and is still generating.
        // With no streaming text yet, the idle check below returns null.
        if (state.Stage == DictateStage.Uploading && !string.IsNullOrWhiteSpace(state.StreamingText))
            return new CopiedResultCardState(state.StreamingText!.Trim()) { IsGenerating = true, IsPlainCopy = false };
        // Only an idle session whose delivery was Copied and whose text is non-blank gets a card.
        // An uploading take with blank streaming text, or any other stage, ends here and gets
        // null.
        var plain = CopiedIfLanded(state.Stage == DictateStage.Idle, state.Delivery, state.Text);
        // The `with` copy keeps the dictate defaults: the 听写 heading, IsPlainCopy true and not
        // generating. It only records whether the result also went to the clipboard, taken from
        // StreamedToCard.
        return plain is null ? null : plain with { CopiesToClipboard = state.StreamedToCard };
    }

    /// <summary>The card for an Ask session: the copied text with the action's title, the copy reason's detail
    /// line and the knowledge-sources caption.</summary>
    public static CopiedResultCardState? From(AskSessionState state) {
        // Same gate as the dictate card: idle, delivered as Copied, and non-blank text. The
        // trimmed text is all the card carries from here.
        var plain = CopiedIfLanded(state.Stage == AskStage.Idle, state.Delivery, state.Text);
        if (plain is null) return null;
        // A null Action falls back to Ask, which CardTitle maps to 说说. Any action other than
        // Dictate or Translate gets that title too.
        var heading = CardTitle(state.Action ?? HotkeyAction.Ask);
        // IsPlainCopy holds only for NoInputField. OriginalChanged and MayBeIncomplete cards are
        // not plain copies and show their headline as the detail line. CopiesToClipboard is never
        // set on Ask cards, so it stays false.
        return plain with {
            Heading = heading,
            Detail = DetailFor(state.CopiedReason),
            IsPlainCopy = state.CopiedReason == CopiedCardReason.NoInputField,
            SourcesLine = KnowledgeRetrieval.SourcesLine(state.KbSources),
            SourcesDetail = KnowledgeRetrieval.SourcesDetail(state.KbSources),
        };
    }

    /// <summary>Not idle, not copied, or blank → no card; otherwise a card with the trimmed
    /// <paramref name="text"/>.</summary>
    private static CopiedResultCardState? CopiedIfLanded(bool idle, TextDeliveryOutcome? delivery, string? text)
        => idle && delivery == TextDeliveryOutcome.Copied && !string.IsNullOrWhiteSpace(text) ? new(text!.Trim()) : null;

    /// <summary>True when the card should DISMISS — a fresh session began (the stage left Idle).</summary>
    public static bool ShouldDismiss(DictateSessionState state) => state.Stage != DictateStage.Idle;

    /// <summary>See <see cref="ShouldDismiss(DictateSessionState)"/> — same rule on the Ask state machine.</summary>
    public static bool ShouldDismiss(AskSessionState state) => state.Stage != AskStage.Idle;

    /// <summary>The card's copy button title.</summary>
    public static string CopyButtonTitle => L.T("复制");

    /// <summary>The copy button's hint.</summary>
    public static string CopyButtonHint => L.T("再次复制");

    /// <summary>The card's close tooltip.</summary>
    public static string CloseHint => L.T("关闭");

    /// <summary>The copy button's title once the text has been copied.</summary>
    public static string CopiedButtonTitle => L.T("已复制");
}
