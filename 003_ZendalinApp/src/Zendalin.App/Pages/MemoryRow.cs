using System;
using System.Windows;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// Lightweight view-model row for the Memory settings page.
/// </summary>
public sealed class MemoryRow
{
    private readonly int _id;
    private readonly string _content;
    private readonly Visibility _deleteVisibility;

    /// <summary>
    /// Initializes a new instance and caches all values used by XAML binding.
    /// </summary>
    private MemoryRow(UserMemory memory, Visibility deleteVisibility)
    {
        // Values are read once here, so later edits to the memory never show in this row, and it
        // raises no change notifications; rebuild rows to refresh the page.
        _id = memory.Id;
        _content = memory.Content;
        _deleteVisibility = deleteVisibility;
    }

    /// <summary>
    /// Gets the memory identifier.
    /// </summary>
    public int Id
    {
        get { return _id; }
    }

    /// <summary>
    /// Gets the memory content.
    /// </summary>
    public string Content
    {
        get { return _content; }
    }

    /// <summary>
    /// Gets the visibility that controls whether the row's delete action is available.
    /// </summary>
    public Visibility DeleteVisibility
    {
        get { return _deleteVisibility; }
    }

    /// <summary>
    /// Creates a row from a persisted memory object.
    /// </summary>
    public static MemoryRow From(UserMemory memory, Visibility deleteVisibility)
    {
        // A null memory fails with NullReferenceException inside the constructor.
        return new MemoryRow(memory, deleteVisibility);
    }
}
