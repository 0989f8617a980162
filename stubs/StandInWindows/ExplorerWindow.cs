// Stand-in for Windows File Explorer (explorer.exe /select,"<path>"): a small window listing the file's folder
// with that file selected. Kept in its own class so the other roles never load Windows Forms.
using System.Windows.Forms;
using static CynoVan.StandInWindows.Program;

namespace CynoVan.StandInWindows;

internal static class ExplorerWindow
{
    public static int Show(string[] args)
    {
        string text = string.Join(" ", args).Trim();
        // Only "/select," and a bare folder path are handled. Switches of explorer.exe such as /e
        // or /root are not.
        bool select = text.StartsWith("/select,", StringComparison.OrdinalIgnoreCase);
        string path = Path.GetFullPath(WinPath((select ? text.Substring(8) : text).Trim().Trim('"')));
        string folder = select ? Path.GetDirectoryName(path)! : path;
        if (!Directory.Exists(folder)) return Fail(1, "explorer.exe (stand-in): no folder " + folder);
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        list.Columns.Add("Name", 320);
        list.Columns.Add("Size", 120, HorizontalAlignment.Right);
        foreach (string entry in Directory.GetDirectories(folder).Concat(Directory.GetFiles(folder)).OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
        {
            var item = list.Items.Add(Path.GetFileName(entry));
            item.SubItems.Add(File.Exists(entry) ? new FileInfo(entry).Length.ToString("N0") + " bytes" : "folder");
            item.Selected = item.Focused = select && string.Equals(entry, path, StringComparison.Ordinal);
        }
        var form = new Form { Text = folder + " — File Explorer (stand-in)", Width = 520, Height = 360, StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(list);
        form.Shown += (_, _) => list.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.EnsureVisible();
        Application.Run(form);
        return 0;
    }
}
