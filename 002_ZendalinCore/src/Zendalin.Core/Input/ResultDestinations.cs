namespace Zendalin.Core.Input;

/// <summary>Wire names and decision when transferring recognised text or an answer.</summary>
public static class ResultDestinations {
	/// <summary>Stable wire name; never derive these from C# identifier casing.</summary>
	public static string WireName(ResultDestination d) => d switch {
		ResultDestination.ReplaceSelection => "replaceSelection",
		ResultDestination.InsertAtCaret => "insertAtCaret",
		_ => "card"
	};

	/// <summary>Stable wire name; never derive these from C# identifier casing.</summary>
	public static string WireName(ResultOutputKind k) => k == ResultOutputKind.Dictation ? "draft" : "answer";

	/// <summary>Stable wire name; never derive these from C# identifier casing.</summary>
	public static string WireName(ResultSelection s) => s switch {
		ResultSelection.None => "none",
		ResultSelection.Writable => "writable",
		ResultSelection.ReadOnly => "readonly",
		_ => "copied"
	};

	/// <summary>Stable wire name; never derive these from C# identifier casing.</summary>
	public static string WireName(ResultCaret c) => c switch {
		ResultCaret.Writable => "writable",
		ResultCaret.None => "none",
		_ => "unknown"
	};

	/// <summary>
	/// Only a dictation-kind result leaves the card here: it replaces a writable selection,
	/// stays in the card beside a read-only or copied selection, inserts at a caret, and
	/// otherwise stays in the card. Never pastes into a read-only target.
	/// </summary>
	public static ResultDestination Decide(ResultOutputKind kind, ResultSelection selection, ResultCaret caret) {
		// Non-dictation kinds always stay in the card, whatever the selection or caret.
		if (kind != ResultOutputKind.Dictation) return ResultDestination.Card;
		// The selection is checked before the caret, so a writable selection is replaced even when
		// there is no caret.
		if (selection == ResultSelection.Writable) return ResultDestination.ReplaceSelection;
		// A read-only or copied selection keeps the result in the card even when a caret exists.
		if (selection is ResultSelection.ReadOnly or ResultSelection.Copied)
			return ResultDestination.Card;
		// Reached only with no usable selection. An Unknown caret inserts; only None falls back to
		// the card.
		return caret == ResultCaret.None ? ResultDestination.Card : ResultDestination.InsertAtCaret;
	}

	/// <summary>Never replaces a selection for dictation — recognised words go to the caret,
	/// falling back to the card without one. An unknown caret is treated as insertable
	/// too.</summary>
	public static ResultDestination DecideDictation(ResultCaret caret) =>
		caret == ResultCaret.None ? ResultDestination.Card : ResultDestination.InsertAtCaret;

	/// <summary>Maps a focus probe onto a caret classification; anything that is neither
	/// writable nor unknown counts as no caret.</summary>
	public static ResultCaret CaretOf(FocusProbeKind probe) => probe switch {
		FocusProbeKind.Writable => ResultCaret.Writable,
		FocusProbeKind.Unknown => ResultCaret.Unknown,
		_ => ResultCaret.None
	};
}
