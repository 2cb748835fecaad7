/*
 * Immutable display records for transcript lines and voice options, compared by value.
 */
using System.Windows;
using MediaBrush = System.Windows.Media.Brush;

namespace Zendalin.App.Pages;

/// <summary>
/// Brush and Alignment give each line its WPF paint and horizontal placement.
/// </summary>
public sealed record TranscriptLineView(int Id, string Text, MediaBrush Brush, HorizontalAlignment Alignment);

public sealed record VoiceOptionRow(string Index, string Text);
