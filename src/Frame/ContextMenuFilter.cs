namespace ScanStation.Frame;

/// <summary>
/// The engine's context menu, cut down to editing: an operator still types into the page's
/// fields, but reload, back, save, print and inspect are not a station's to offer.
/// </summary>
public static class ContextMenuFilter
{
    static readonly HashSet<string> Editing =
        ["undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll"];

    /// <summary>The indexes to keep, in menu order. A separator stays only between two kept
    /// items, never first, last or doubled.</summary>
    public static List<int> Keep(IReadOnlyList<(string Name, bool Separator)> items)
    {
        var keep = new List<int>();
        int? separator = null;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Separator)
            {
                if (keep.Count > 0) separator ??= i;
            }
            else if (Editing.Contains(items[i].Name))
            {
                if (separator is { } s) keep.Add(s);
                separator = null;
                keep.Add(i);
            }
        }
        return keep;
    }
}
