using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.Announcements
{
    /// <summary>One row of the board's analytics event vocabulary
    /// (api/v1/announcements-events.yaml).</summary>
    public enum AnnouncementEventType
    {
        Shown,
        Page,
        Click,
        Dismiss,
        Complete,
        Open,
    }

    /// <summary>Where the event happened: the announcement window, the keyboard's
    /// panel, the inbox, or the Home tab's card.</summary>
    public enum AnnouncementPlacement
    {
        App,
        Keyboard,
        Inbox,
        Home,
    }

    /// <summary>One analytics event ("one act of showing or leaving an
    /// announcement", per the board). A client-tracked description: serializing it
    /// posts nothing, uploading is the outbox's business. The fields are the
    /// board's vocabulary verbatim; type/placement travel as their wire names so
    /// the desktop stores exactly the strings mobile does (preference parity)
    /// and the outbox can hand them to the transport untouched.</summary>
    public sealed record AnnouncementEvent(
        string Id,
        int Revision,
        AnnouncementEventType Type,
        AnnouncementPlacement Placement,
        int? Page,
        DateTimeOffset At)
    {
        /// <summary>The board's type value for this case.</summary>
        public static string WireName(AnnouncementEventType type) => type switch
        {
            AnnouncementEventType.Shown => "shown",
            AnnouncementEventType.Page => "page",
            AnnouncementEventType.Click => "click",
            AnnouncementEventType.Dismiss => "dismiss",
            AnnouncementEventType.Complete => "complete",
            AnnouncementEventType.Open => "open",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };

        /// <summary>The board's placement value for this case.</summary>
        public static string WireName(AnnouncementPlacement placement) => placement switch
        {
            AnnouncementPlacement.App => "app",
            AnnouncementPlacement.Keyboard => "keyboard",
            AnnouncementPlacement.Inbox => "inbox",
            AnnouncementPlacement.Home => "home",
            _ => throw new ArgumentOutOfRangeException(nameof(placement), placement, null),
        };

        /// <summary>Case for the board's type string; unknown wire names are null
        /// (the event was written by a future core, or is corrupt).</summary>
        public static AnnouncementEventType? ParseType(string wire) =>
            Enum.GetValues<AnnouncementEventType>().Cast<AnnouncementEventType?>()
                .FirstOrDefault(c => WireName(c!.Value) == wire);

        /// <summary>Case for the board's placement string; unknown wire names are
        /// null.</summary>
        public static AnnouncementPlacement? ParsePlacement(string wire) =>
            Enum.GetValues<AnnouncementPlacement>().Cast<AnnouncementPlacement?>()
                .FirstOrDefault(c => WireName(c!.Value) == wire);

        internal void Write(Utf8JsonWriter w)
        {
            w.WriteStartObject();
            w.WriteString("id", Id);
            w.WriteNumber("revision", Revision);
            w.WriteString("type", WireName(Type));
            w.WriteString("placement", WireName(Placement));
            // Page is omitted when null, and FromJson reads an absent page back as null.
            if (Page is { } page)
            {
                w.WriteNumber("page", page);
            }
            w.WriteString("at", AnnouncementLocalStore.FormatDate(At));
            w.WriteEndObject();
        }

        /// <summary>Decodes one stored event. Enum wire names this core does not
        /// recognise are not representable here: the caller drops the element, as
        /// the board contract requires of unknown members.</summary>
        internal static AnnouncementEvent? FromJson(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var id = JsonEl.Optional(root, "id");
            // A missing type or placement becomes "", which matches no wire name and so decodes to
            // null.
            var type = ParseType(JsonEl.Optional(root, "type") ?? "");
            var placement = ParsePlacement(JsonEl.Optional(root, "placement") ?? "");
            var at = JsonEl.Date(root, "at");
            // An element needs an id, a known type, a known placement and a readable date. Lacking
            // any of these, it is dropped rather than guessed.
            if (string.IsNullOrEmpty(id) || type is not { } eventType || placement is not { } place || at is null)
            {
                return null;
            }

            // A missing revision decodes as 0 instead of dropping the event.
            var revision = JsonEl.OptionalInt(root, "revision") ?? 0;
            return new AnnouncementEvent(id, revision, eventType, place,
                JsonEl.OptionalInt(root, "page"), at.Value);
        }
    }

    /// <summary>Pure transformations over an analytics event queue: a bounded
    /// FIFO, the board's at-most-50 POST bodies, and the stored JSON array
    /// (preference zendalin.windows.announcements.pendingEvents).</summary>
    public static class AnnouncementEventQueue
    {
        /// <summary>Appends, keeping only the newest 200 (oldest dropped first,
        /// order preserved). Board: announcements-events.yaml.</summary>
        public static IReadOnlyList<AnnouncementEvent> Enqueue(IReadOnlyList<AnnouncementEvent> queue, AnnouncementEvent ev)
        {
            var all = new List<AnnouncementEvent>(queue) { ev };
            // Example: 200 queued plus one gives 201, and Slice(1, 200) drops the single oldest,
            // so the new event is always kept.
            return all.Count <= 200 ? all : all.Slice(all.Count - 200, 200);
        }

        /// <summary>The head of the queue, at most 50 events: one POST is one
        /// batch, and the oldest-first flush takes from here. Board:
        /// announcements-events.yaml.</summary>
        public static IReadOnlyList<AnnouncementEvent> NextBatch(IReadOnlyList<AnnouncementEvent> queue) =>
            queue.Take(50).ToList();

        /// <summary>The body of one POST /api/v1/announcements-events:
        /// {"events":[...]}. Precondition: at most 50 events per body;
        /// NextBatch is the supported source.</summary>
        public static string RequestBody(IReadOnlyList<AnnouncementEvent> batch)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteStartArray("events");
                foreach (var ev in batch)
                {
                    ev.Write(writer);
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            // The writer is disposed before ToArray, which flushes its buffered output into the
            // stream. Reading earlier could give a truncated body.
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>Stored JSON array of the queue, oldest first.</summary>
        public static string Serialize(IReadOnlyList<AnnouncementEvent> queue)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var ev in queue)
                {
                    ev.Write(writer);
                }
                writer.WriteEndArray();
            }

            // Reads the stream after the writer's using block, for the same flush reason as
            // RequestBody.
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>The stored JSON, oldest first, capped to the newest 200
        /// (Enqueue's own bound); unreadable JSON is an empty queue, and unknown
        /// members are dropped (board contract).</summary>
        public static IReadOnlyList<AnnouncementEvent> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return [];
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                // A non-array root, such as an object or number, counts as an empty queue, the
                // same as unparsable text.
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return [];
                }
                var all = doc.RootElement.EnumerateArray()
                    .Select(AnnouncementEvent.FromJson)
                    .OfType<AnnouncementEvent>()
                    .ToList();
                // The same 200 cap as Enqueue, so an oversized stored value is trimmed to its
                // newest entries on read.
                return all.Count <= 200 ? all : all.Slice(all.Count - 200, 200);
            }
            catch (JsonException)
            {
                return [];
            }
        }
    }

    /// <summary>Durable, disposable store for the board's analytics events
    /// (pending-event queue); see announcements_fetch.md, "Analytics events".
    /// Events are a description of what this device observably did, not truth
    /// about the announcement or account, so a lost queue replays nothing.
    /// A failed batch stays at the head of the queue for a later attempt.
    /// A corrupt preference counts as empty throughout.</summary>
    public sealed class AnnouncementEventOutbox
    {
        private readonly IPreferenceStore _prefs;
        private readonly Func<IReadOnlyList<AnnouncementEvent>, CancellationToken, Task> _post;
        private readonly Lock _gate = new();
        /// <summary>
        /// Read and written only under _gate. It keeps at most one flush loop running at a time.
        /// </summary>
        private bool _flushing;

        /// <summary>prefs: where the queue lives. post: hands one batch to the
        /// board and resolves on success or throws on any failure.</summary>
        public AnnouncementEventOutbox(IPreferenceStore prefs, Func<IReadOnlyList<AnnouncementEvent>, CancellationToken, Task> post)
        {
            _prefs = prefs;
            _post = post;
        }

        /// <summary>Events queued and not yet accepted by the board.</summary>
        public int PendingCount
        {
            // Every call reloads and reparses the preference. Nothing is cached in memory.
            get { using (_gate.EnterScope()) { return ReadAll().Count; } }
        }

        /// <summary>Appends a recorded event to the queue (newest 200 kept).
        /// The shell reaches events only through Add and FlushAsync.</summary>
        public void Add(AnnouncementEvent ev)
        {
            using (_gate.EnterScope())
            {
                WriteQueue(AnnouncementEventQueue.Enqueue(ReadAll(), ev));
            }
        }
        /// <summary>
        /// Posts the queue to the board in oldest-first batches of at most
        /// 50 events (sequential POSTs), removing each batch only on
        /// success. Stops at the first batch the transport rejects (the rest
        /// of the queue stays queued) and returns the number of
        /// events the board accepted; flushing again starts from the new
        /// head. Re-entrant calls return 0 while an attempt is in flight;
        /// cancellation stops the attempt with everything not yet accepted
        /// still queued for the next one, as does a post that throws.
        /// </summary>
        public async Task<int> FlushAsync(CancellationToken ct = default)
        {
            using (_gate.EnterScope())
            {
                // A second caller returns at once instead of posting the same head batch twice.
                if (_flushing)
                {
                    return 0;
                }
                _flushing = true;
            }

            var flushed = 0;
            try
            {
                // Cancellation is checked before each batch. The post itself also receives ct, so
                // a cancelled post ends the loop through the catch below.
                while (!ct.IsCancellationRequested)
                {
                    IReadOnlyList<AnnouncementEvent> batch;
                    using (_gate.EnterScope())
                    {
                        // The lock covers only reading the batch. The post runs outside it, so Add
                        // is not blocked while the network call is in flight.
                        batch = AnnouncementEventQueue.NextBatch(ReadAll());
                    }
                    if (batch.Count == 0)
                    {
                        break;
                    }

                    try
                    {
                        await _post(batch, ct).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Any failure, including cancellation, ends the attempt. The batch is
                        // still at the head because removal happens only after a successful post.
                        break;
                    }

                    using (_gate.EnterScope())
                    {
                        // Fresh read: events may have been added while the post was in flight.
                        var current = ReadAll().ToList();
                        foreach (var sent in batch)
                        {
                            // Remove uses record value equality and removes the first equal
                            // element. Events added during the post sit at the tail and survive. A
                            // sent event already trimmed by the 200 cap is simply not found.
                            current.Remove(sent);
                        }
                        WriteQueue(current);
                    }

                    flushed += batch.Count;
                }
            }
            finally
            {
                using (_gate.EnterScope())
                {
                    // The flag is reset in finally, so a flush that throws or is cancelled does
                    // not block every later flush.
                    _flushing = false;
                }
            }

            return flushed;
        }

        /// <summary>
        /// The preference is the single source of truth. An unreadable or missing value is an empty
        /// queue.
        /// </summary>
        private IReadOnlyList<AnnouncementEvent> ReadAll() =>
            AnnouncementEventQueue.Deserialize(_prefs.Load().String("zendalin.windows.announcements.pendingEvents", null));

        private void WriteQueue(IReadOnlyList<AnnouncementEvent> queue) =>
            _prefs.Update(snapshot => snapshot.With(
                "zendalin.windows.announcements.pendingEvents",
                queue.Count == 0 ? "" : AnnouncementEventQueue.Serialize(queue)));
    }
}
