using System.Windows;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// One memory row in the Settings memory manager, with a DeleteVisibility that controls
/// whether its delete control is shown.
/// </summary>
public sealed class MemoryRow
{
    /// <summary>
    /// Id and Content are copied once here, so later changes to the memory don't show in this row.
    /// </summary>
    private MemoryRow(UserMemory memory, Visibility deleteVisibility)
    {
        Id = memory.Id;
        Content = memory.Content;
        DeleteVisibility = deleteVisibility;
    }

    public int Id { get; }

    public string Content { get; }

    public Visibility DeleteVisibility { get; }

    /// <summary>
    /// Sole factory, since the constructor is private.
    /// </summary>
    public static MemoryRow From(UserMemory memory, Visibility deleteVisibility)
        => new(memory, deleteVisibility);
}
