using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObvaRio.Shared;

namespace ObvaRio.Common.UI;

/// <summary>ListView + 취소/폴더 열기 버튼.
/// 모든 갱신은 UI 스레드로 marshal.</summary>
internal sealed class TransferListView : UserControl
{
    /// <summary>
    /// When true, a peer column sits at index 1 and every later column index shifts by one.
    /// </summary>
    private readonly bool _showPeer;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Button _cancel = new() { Text = "취소", Width = 90, Height = 28 };
    private readonly Button _open = new() { Text = "폴더 열기", Width = 90, Height = 28 };
    private readonly Dictionary<FileTransfer, Row> _rows = new();

    public TransferListView(bool showPeer)
    {
        _showPeer = showPeer;
        _list.Columns.Add("방향", 60);
        if (showPeer) _list.Columns.Add("고객", 110);
        _list.Columns.Add("파일", 200);
        _list.Columns.Add("크기", 80);
        _list.Columns.Add("진행", 60);
        _list.Columns.Add("상태", 200);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
        bar.Controls.AddRange(new Control[] { _open, _cancel });
        Controls.Add(_list);
        Controls.Add(bar);

        // Cancel is ignored for finished transfers. The owning manager does the cancelling, so the
        // row keeps the manager it was tracked with.
        _cancel.Click += (_, _) => { var r = Selected(); if (r is not null && !r.Transfer.IsFinished) r.Manager.Cancel(r.Transfer); };
        _open.Click += (_, _) => OpenFolder();
        _list.DoubleClick += (_, _) => OpenFolder();
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        UpdateButtons();
    }

    /// <summary>
    /// This can be called from any thread. Updates that arrive before the control has a handle, or
    /// after it is disposed, are dropped rather than queued.
    /// </summary>
    public void Track(FileTransferManager manager, FileTransfer transfer, string peer = "")
    {
        if (IsDisposed || !IsHandleCreated) return;
        // The handle can be destroyed between the check above and this call. BeginInvoke then
        // throws, and that update is discarded.
        try { BeginInvoke(() => Update(manager, transfer, peer)); } catch (InvalidOperationException) { }
    }

    private void Update(FileTransferManager manager, FileTransfer t, string peer)
    {
        // The first update for a transfer creates its row. Newer transfers are inserted at the
        // top, and the progress and state cells start empty.
        if (!_rows.TryGetValue(t, out var row))
        {
            var cells = new List<string> { t.Direction == TransferDirection.Outgoing ? "보냄 ↑" : "받음 ↓" };
            if (_showPeer) cells.Add(peer);
            cells.AddRange(new[] { t.FileName, FileNameSafety.FormatSize(t.Size), "", "" });
            var item = new ListViewItem(cells.ToArray());
            _list.Items.Insert(0, item);
            _rows[t] = row = new Row(manager, t, item);
        }
        int p = _showPeer ? 1 : 0;
        // A zero-byte transfer would divide by zero, so it shows 100 only when completed.
        // Otherwise, for example, 512 of 2048 bytes gives 25.
        int pct = t.Size == 0 ? (t.State == TransferState.Completed ? 100 : 0) : (int)(t.Transferred * 100 / t.Size);
        row.Item.SubItems[3 + p].Text = $"{pct}%";
        row.Item.SubItems[4 + p].Text = t.Message;
        row.Item.ForeColor = t.State switch
        {
            TransferState.Completed => Color.ForestGreen,
            TransferState.Cancelled or TransferState.Rejected or TransferState.Failed => Color.Firebrick,
            _ => SystemColors.WindowText
        };
        UpdateButtons();
    }

    /// <summary>
    /// Finds the row by a linear scan that matches the selected ListViewItem.
    /// </summary>
    private Row? Selected() => _list.SelectedItems.Count == 0 ? null : _rows.Values.FirstOrDefault(r => r.Item == _list.SelectedItems[0]);

    private void UpdateButtons()
    {
        var r = Selected();
        _cancel.Enabled = r?.Transfer is { IsFinished: false };
        var path = r?.Transfer.LocalPath;
        // Open stays disabled until a local file actually exists on disk, not just when a path is
        // set.
        _open.Enabled = path is not null && File.Exists(path);
    }

    private void OpenFolder()
    {
        var path = Selected()?.Transfer.LocalPath;
        if (path is null || !File.Exists(path)) return;
        // Explorer opens the containing folder with the file selected. The path is quoted so
        // spaces survive. Launch failures are ignored.
        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
    }

    private sealed record Row(FileTransferManager Manager, FileTransfer Transfer, ListViewItem Item);
}
