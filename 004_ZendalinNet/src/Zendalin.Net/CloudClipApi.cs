using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.Diagnostics;

namespace Zendalin.Net;

/// <summary>
/// One server clip.
/// </summary>
public sealed record CloudClipItem(string Id, string Text, long At);

/// <summary>
/// One changed clip; `Op` names the kind of change.
/// </summary>
public sealed record CloudClipChange(string Op, long At, string? Text = null, string? Id = null);
