using System;
using System.Collections;
using System.Collections.Generic;

namespace GalteVex.V2.UI.Controls;

/// <summary>
/// Node contract for the folder tree. Any view-model participates
/// in the hierarchical editing surface by implementing these members; the host
/// decides what the node is and how it mutates its own model.
/// </summary>
public interface IFolderTreeNode
{
    /// <summary>Stable identity.</summary>
    string Id { get; }

    /// <summary>
    /// Stable identity of the containing folder.
    /// Null / empty for root-level nodes.
    /// </summary>
    string? ParentId { get; }

    /// <summary>
    /// True when the node is a folder; false for leaves.
    /// </summary>
    bool IsFolder { get; }

    /// <summary>Display label.</summary>
    string Title { get; set; }

    /// <summary>
    /// True while the row is in inline-edit mode.
    /// </summary>
    bool IsRenaming { get; set; }

    /// <summary>
    /// Optional secondary text row (e.g. record count or
    /// "P2 · 2 visuals"). Null / empty suppresses the row. Defaults to null.
    /// </summary>
    string? Subtitle => null;

    /// <summary>
    /// True for read-only nodes (built-in templates etc.). Defaults to false.
    /// </summary>
    bool IsReadOnly => false;

    /// <summary>TreeViewItem.IsExpanded mirror. Two-way bound.</summary>
    bool IsExpanded { get; set; }

    /// <summary>TreeViewItem.IsSelected mirror. Two-way bound.</summary>
    bool IsSelected { get; set; }

    /// <summary>
    /// Descendant item count.
    /// </summary>
    int ItemCount { get; }

    /// <summary>
    /// Child nodes. May be null / empty.
    /// </summary>
    IEnumerable? Children { get; }
}

/// <summary>Event payload for selection + new-folder gestures.</summary>
public sealed class FolderTreeNodeEventArgs(IFolderTreeNode node) : EventArgs
{
    /// <summary>
    /// The same payload is raised for selection and for new-folder gestures, so the event it
    /// arrives on decides its meaning.
    /// </summary>
    public IFolderTreeNode Node { get; } = node;
}

/// <summary>Event payload for rename commit.</summary>
public sealed class FolderTreeRenameEventArgs(IFolderTreeNode node, string newTitle) : EventArgs
{
    public IFolderTreeNode Node { get; } = node;
    /// <summary>
    /// The proposed title, delivered separately from Node.Title so the host can still compare
    /// against the current value or reject the change.
    /// </summary>
    public string NewTitle { get; } = newTitle;
}

/// <summary>Event payload for re-parent. Host resolves the IDs back to nodes.</summary>
public sealed class FolderTreeReparentEventArgs(string sourceId, string? targetFolderId) : EventArgs
{
    /// <summary>
    /// Carries only IDs, so handlers must cope with an ID that no longer resolves to a node.
    /// </summary>
    public string SourceId { get; } = sourceId;
    /// <summary>Null when dropping onto the surface background (root-level target).</summary>
    public string? TargetFolderId { get; } = targetFolderId;
}

/// <summary>
/// Event payload for manual reorder — the user dropped <see cref="SourceId"/>
/// adjacent to a sibling in the displayed order.
/// </summary>
public sealed class FolderTreeReorderEventArgs(string sourceId, string? targetSiblingId, bool placeBefore) : EventArgs
{
    public string SourceId { get; } = sourceId;
    /// <summary>Null when the move pinned to the end of the parent's children.</summary>
    public string? TargetSiblingId { get; } = targetSiblingId;
    /// <summary>
    /// Only meaningful with a non-null TargetSiblingId; true inserts the source ahead of that
    /// sibling, false after it.
    /// </summary>
    public bool PlaceBefore { get; } = placeBefore;
}

/// <summary>
/// Context-menu entry for the host's optional per-node menu. Adapters reuse
/// it to inject panel-specific entries (e.g. "Edit list ▸") without coupling
/// the tree to a per-feature view-model interface.
///
/// Set <see cref="IsSeparator"/> to <c>true</c> for divider rows.
/// <see cref="Children"/> turns the entry into a submenu.
/// </summary>
public sealed class FolderTreeMenuEntry
{
    /// <summary>
    /// Non-nullable but unset on Separator, so it can be null at runtime despite the declared type.
    /// </summary>
    public string Header { get; init; }
    public Action Invoke { get; init; }
    public bool IsSeparator { get; init; }

    /// <summary>
    /// Optional submenu children. Null (default) → leaf row. Non-null →
    /// submenu with nested entries.
    /// </summary>
    public IReadOnlyList<FolderTreeMenuEntry>? Children { get; init; }

    /// <summary>
    /// Leaves Children null, which keeps the entry a leaf row rather than a submenu.
    /// </summary>
    public static FolderTreeMenuEntry Action(string header, Action invoke)
        => new() { Header = header, Invoke = invoke };

    /// <summary>
    /// Leaves Invoke null, so a submenu entry has no action of its own; only its children carry
    /// actions.
    /// </summary>
    public static FolderTreeMenuEntry Submenu(string header, IReadOnlyList<FolderTreeMenuEntry> children)
        => new() { Header = header, Children = children };

    /// <summary>
    /// One shared instance serves every divider row; it has null Header and Invoke, so code reading
    /// entries must check IsSeparator first.
    /// </summary>
    public static readonly FolderTreeMenuEntry Separator = new() { IsSeparator = true };
}
