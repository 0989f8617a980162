/*
 * A modal dialog that builds an ordered list of distinct, existing files to sign. The list can be
 * seeded from the constructor, from a multi-select open dialog, or trimmed with Remove. Continue
 * first drops any entries whose files have disappeared, and it only closes the dialog when nothing
 * had to be dropped. UpdateState runs after every change to keep the button states and the status
 * line in step with the list count and the selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CynoVan.AzureSigningProgram;

internal sealed class FileSelectionDialog : Form
{
    /// <summary>
    /// Kept index-for-index parallel with _fileList.Items. RemoveSelected and Confirm remove from
    /// both at the same index, so any other change must keep the two aligned.
    /// </summary>
    private readonly List<string> _files = [];
    private readonly ListBox _fileList = new() { Name = "files", AccessibleName = "Files to sign", Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, SelectionMode = SelectionMode.MultiExtended, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface, ForeColor = Theme.Ink900, Font = Theme.Font(9.5F), Margin = new Padding(0, 0, 0, 10) };
    private readonly Label _statusLabel = new() { Name = "status", AutoSize = true, Font = Theme.Font(8.8F, FontStyle.Bold), UseMnemonic = false, Margin = new Padding(0, 0, 0, 10) };
    private readonly Button _addButton = new() { Name = "add", Text = "Add files…", UseMnemonic = false };
    private readonly Button _removeButton = new() { Name = "remove", Text = "Remove", UseMnemonic = false };
    private readonly Button _okButton = new() { Name = "ok", Text = "Continue", UseMnemonic = false };
    private readonly Button _cancelButton = new() { Name = "cancel", Text = "Cancel", UseMnemonic = false, DialogResult = DialogResult.Cancel };

    internal FileSelectionDialog(string[] files, Image? seal, Icon? icon)
    {
        Text = "CynoVan ArtifactTrust Pro GUI - Choose files to sign";
        if (icon is not null) Icon = icon;
        Font = Theme.Font(9F);
        BackColor = Theme.Canvas;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 480);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(28, 22, 28, 20), BackColor = Theme.Canvas };
        // With no seal, the first column collapses to zero width and the heading still goes in
        // column 1.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, seal is null ? 0F : 88F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (seal is not null)
            layout.Controls.Add(new PictureBox { Image = seal, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(72, 72), Margin = new Padding(0, 0, 16, 12), AccessibleName = "ArtifactTrust Pro GUI seal", TabStop = false }, 0, 0);

        var heading = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 12), BackColor = Theme.Canvas };
        // This sets the wrap width for the description; with a seal it is 760 − 56 − 88 = 616
        // pixels.
        var textWidth = ClientSize.Width - layout.Padding.Horizontal - (seal is null ? 0 : 88);
        heading.Controls.Add(new Label { Text = "Choose files to sign", AutoSize = true, Font = Theme.Font(14F, FontStyle.Bold), ForeColor = Theme.Ink900, UseMnemonic = false, Margin = new Padding(0, 0, 0, 6) });
        heading.Controls.Add(new Label { Text = "Add one file to sign it, or several to sign them in order. Each file keeps a verified unsigned backup beside it, and a file that is already signed is not signed again.", AutoSize = true, MaximumSize = new Size(textWidth, 0), Font = Theme.Font(9F), ForeColor = Theme.Ink600, UseMnemonic = false, Margin = Padding.Empty });
        layout.Controls.Add(heading, 1, 0);
        layout.Controls.Add(_fileList, 0, 1);
        layout.SetColumnSpan(_fileList, 2);
        layout.Controls.Add(_statusLabel, 0, 2);
        layout.SetColumnSpan(_statusLabel, 2);

        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 5, RowCount = 1, Margin = Padding.Empty, BackColor = Theme.Canvas };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var column = 0;
        // The buttons go into columns 0, 1, 3 and 4. Column 2 is the 100% spacer that pushes
        // Cancel and Continue to the right. The columns that start each group, 0 and 3, get no
        // left margin, and the others get 8.
        foreach (var (button, primary, width) in new[] { (_addButton, false, 130), (_removeButton, false, 110), (_cancelButton, false, 110), (_okButton, true, 140) })
        {
            Theme.ConfigureButton(button, primary);
            Theme.FitButtonCaption(button, width);
            button.Margin = new Padding(column is 0 or 3 ? 0 : 8, 0, 0, 0);
            buttons.Controls.Add(button, column, 0);
            // After column 1 this steps by 2, which skips the spacer column.
            column += column == 1 ? 2 : 1;
        }
        layout.Controls.Add(buttons, 0, 3);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;
        _addButton.Click += (_, _) => AddFiles();
        _removeButton.Click += (_, _) => RemoveSelected();
        _okButton.Click += (_, _) => Confirm();
        _fileList.SelectedIndexChanged += (_, _) => UpdateState();
        // A null seed array is treated as an empty one.
        AddPaths(files ?? []);
        UpdateState();
    }

    /// <summary>
    /// The list is filtered again at the moment it is read, so a file deleted after Continue is
    /// left out. The result is a new array, not the live list.
    /// </summary>
    internal IReadOnlyList<string> SelectedFiles => _files.Where(File.Exists).ToArray();

    private void AddFiles()
    {
        using var dialog = new OpenFileDialog { Title = "Choose files to sign", Multiselect = true, CheckFileExists = true, Filter = "Files Windows can sign|*.exe;*.dll;*.sys;*.ocx;*.msi;*.msix;*.msixbundle;*.appx;*.appxbundle;*.cab;*.cat;*.ps1;*.psm1;*.psd1|All files|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
        UpdateState();
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // Blank and missing paths are skipped silently. Paths are stored in full form and
            // compared without regard to case, so the same file added twice under different
            // spellings or casing appears only once.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
            var fullPath = Path.GetFullPath(path);
            if (_files.Contains(fullPath, StringComparer.OrdinalIgnoreCase)) continue;
            _files.Add(fullPath);
            _fileList.Items.Add(fullPath);
        }
    }

    private void RemoveSelected()
    {
        // Indices are removed from highest to lowest so that each removal does not shift the
        // positions of the ones still to be removed.
        foreach (var index in _fileList.SelectedIndices.Cast<int>().OrderByDescending(index => index).ToArray())
        {
            _files.RemoveAt(index);
            _fileList.Items.RemoveAt(index);
        }
        UpdateState();
    }

    private void Confirm()
    {
        // Counted before the loop removes anything, because afterwards the number is needed for
        // the message.
        var missing = _files.Count(path => !File.Exists(path));
        for (var index = _files.Count - 1; index >= 0; index--)
        {
            if (File.Exists(_files[index])) continue;
            _files.RemoveAt(index);
            _fileList.Items.RemoveAt(index);
        }
        UpdateState();
        // The dialog closes with OK only when every listed file still existed. Otherwise it stays
        // open so the user can review the shortened list. The status text set below overrides the
        // text UpdateState just wrote.
        if (missing == 0)
        {
            DialogResult = DialogResult.OK;
            return;
        }
        _statusLabel.ForeColor = Theme.Red;
        _statusLabel.Text = missing == 1 ? "A listed file no longer exists and was removed from the list. Review the list, then continue." : $"{missing} listed files no longer exist and were removed from the list. Review the list, then continue.";
    }

    private void UpdateState()
    {
        // Continue needs at least one file and Remove needs a selection. With no files, the status
        // line turns amber and asks for a file.
        _okButton.Enabled = _files.Count > 0;
        _removeButton.Enabled = _fileList.SelectedIndices.Count > 0;
        _statusLabel.ForeColor = _files.Count > 0 ? Theme.Ink600 : Theme.Amber;
        _statusLabel.Text = _files.Count switch
        {
            0 => "Add at least one file to continue.",
            1 => "1 file will be signed.",
            var count => $"{count} files will be signed in this order; signing stops at the first file that fails.",
        };
    }
}
