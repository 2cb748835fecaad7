namespace Zendalin.Core.Preferences;

using System;
using System.Threading;

/// <summary>Synchronous preference persistence. Implementations keep their own cheap synchronization.</summary>
public interface IPreferenceStore
{
    /// <summary>Latest persisted snapshot.</summary>
    PreferenceSnapshot Load();

    /// <summary>Persists a complete snapshot.</summary>
    void Save(PreferenceSnapshot snapshot);

    /// <summary>
    /// Atomic load + change + save. Serializes one load -> change -> save round against the
    /// store's own lock, so two concurrent updates cannot interleave and lose one. An unchanged
    /// snapshot is not saved.
    /// </summary>
    PreferenceSnapshot Update(Func<PreferenceSnapshot, PreferenceSnapshot> change)
    {
        // This locks on the store instance itself. It serializes Update calls on one instance;
        // direct Load or Save calls are not held by it.
        lock (this)
        {
            var current = Load();
            var next = change(current);
            // This compares references, not contents. A change that returns its input skips the
            // write, but an equal new snapshot is still saved.
            if (!ReferenceEquals(next, current)) Save(next);
            return next;
        }
    }
}

/// <summary>In-memory preferences.</summary>
public sealed class InMemoryPreferenceStore : IPreferenceStore
{
    private readonly Lock gate = new();
    private PreferenceSnapshot current = PreferenceSnapshot.Empty;

    /// <summary>Gets the cached snapshot.</summary>
    public PreferenceSnapshot Load()
    {
        lock (gate) return current;
    }

    /// <summary>Replaces the cached snapshot.</summary>
    public void Save(PreferenceSnapshot snapshot)
    {
        lock (gate) current = snapshot;
    }

    /// <summary>Atomic load + change + save against this store's own lock.</summary>
    public PreferenceSnapshot Update(Func<PreferenceSnapshot, PreferenceSnapshot> change)
    {
        // Runs the change under the same gate as Load and Save, so neither can interleave with it.
        // The result is always assigned, even when it is unchanged.
        lock (gate)
        {
            current = change(current);
            return current;
        }
    }
}
