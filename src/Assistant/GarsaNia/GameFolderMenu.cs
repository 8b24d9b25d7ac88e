/*
 * Rebuilds a themed context menu that has one item per folder and passes the chosen folder back.
 * An optional last entry lets the user choose a different directory.
 */
namespace GarsaNia;

// A compact folder menu for several MeltaTo installations on one disk.
internal sealed class GameFolderMenu : ContextMenuStrip {
    internal GameFolderMenu() {
        BackColor = Theme.Panel; ForeColor = Theme.Text; Font = Theme.Font(10);
    }

    internal void SetFolders(IEnumerable<string> folders, Action<string> select, Action? chooseOther = null) {
        if (Visible) Close();
        // Each removed item is disposed, so repeated rebuilds do not keep old items alive.
        while (Items.Count > 0) { var item = Items[0]; Items.RemoveAt(0); item.Dispose(); }
        foreach (var folder in folders)
            Items.Add(Games.AddonDirectory(folder)).Click += (_, _) => select(folder);
        if (chooseOther != null) {
            Items.Add(new ToolStripSeparator());
            Items.Add("选择其他 AddOns 目录…", null, (_, _) => chooseOther());
        }
    }
}
