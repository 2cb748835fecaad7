using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zendalin.Core.Preferences;

namespace Zendalin.Core.UserData
{
    /// <summary>
    /// Per device, per account ledger of the last revision this device has introduced to UserData,
    /// whatever path it arrived by - posted by this device, or taken over from the account. The basis
    /// for recognising our own taken-over change on the next pull (echo guard).
    /// </summary>
    public sealed record UserDataSyncLedger(string Account, IReadOnlyDictionary<UserDataKind, long> Handled)
    {
        /// <summary>
        /// Schema version of the stored document. A ledger with any other "v" loads as empty.
        /// </summary>
        private const int Version = 1;

        public static UserDataSyncLedger Empty(string account) =>
            new(account, new Dictionary<UserDataKind, long>());

        public static UserDataSyncLedger Load(PreferenceSnapshot prefs, string account)
        {
            // One ledger is stored per device. A ledger saved for another account loads as empty
            // and is replaced on the next save.
            var raw = prefs.String("zendalin.windows.userDataSync.ledger", null);
            if (raw is null) return Empty(account);
            try
            {
                // Foreign shapes (null or scalar root, wrong version) must be cold-start too;
                // otherwise preference corruption could crash login and crash-loop startup.
                if (JsonNode.Parse(raw) is not JsonObject root || (int?)root["v"] != Version)
                    return Empty(account);
                if (!string.Equals((string?)root["account"], account, StringComparison.Ordinal))
                    return Empty(account);
                var handled = new Dictionary<UserDataKind, long>();
                // A missing or non-object "revs" gives an empty ledger, so every kind is
                // reconsidered.
                if (root["revs"] is JsonObject revs)
                    foreach (var (wire, revNode) in revs)
                    {
                        // Wrong-type revs and the unsettled kind never count as handled; the next
                        // login reconcile simply reconsiders those kinds against the account.
                        if (UserDataKinds.FromWire(wire) is { } kind and not UserDataKind.Unknown
                            && revNode is JsonValue v && v.TryGetValue(out long rev))
                            handled[kind] = rev;
                    }
                return new UserDataSyncLedger(account, handled);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                return Empty(account);
            }
        }

        public PreferenceSnapshot SaveTo(PreferenceSnapshot prefs)
        {
            var revs = new JsonObject();
            // Only kinds listed in UserDataKinds.All are written, in that order. Anything else in
            // Handled is not persisted.
            foreach (var kind in UserDataKinds.All)
                if (Handled.TryGetValue(kind, out var rev)) revs[UserDataKinds.WireName(kind)] = rev;
            var root = new JsonObject { ["v"] = Version, ["account"] = Account, ["revs"] = revs };
            // A single doc: everything one ledger write says travels or not together.
            return prefs.With("zendalin.windows.userDataSync.ledger", root.ToJsonString());
        }

        public long? HandledOf(UserDataKind kind) => Handled.TryGetValue(kind, out var rev) ? rev : null;

        public UserDataSyncLedger WithHandled(UserDataKind kind, long rev)
        {
            if (kind == UserDataKind.Unknown) return this;
            // Copies the dictionary so the current ledger instance is left unchanged.
            var next = new Dictionary<UserDataKind, long>(Handled) { [kind] = rev };
            return this with { Handled = next };
        }

        public static void Record(IPreferenceStore prefs, Func<string?> currentAccount,
            string account, UserDataKind kind, long rev)
        {
            // Unknown is never recorded, matching Load and WithHandled.
            if (kind == UserDataKind.Unknown) return;
            prefs.Update(b =>
            {
                // Only while the account that started this write is still signed in; a worker
                // that outlived its login must not touch another account's ledger.
                if (!string.Equals(currentAccount(), account, StringComparison.Ordinal)) return b;
                // Reads from the snapshot passed into the update rather than an earlier copy.
                var ledger = Load(b, account);
                // The last write wins even when rev is lower than the stored value. An identical
                // rev returns the snapshot untouched.
                return ledger.HandledOf(kind) == rev ? b : ledger.WithHandled(kind, rev).SaveTo(b);
            });
        }
    }
}
