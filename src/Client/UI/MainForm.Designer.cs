namespace ObvaRio.Client.UI;

partial class MainForm
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.TableLayoutPanel grid;
    private System.Windows.Forms.Label lblKey;
    private System.Windows.Forms.FlowLayoutPanel keyPanel;
    private System.Windows.Forms.TextBox _accessKey;
    private System.Windows.Forms.Button _connect;
    private System.Windows.Forms.Label _status;
    private System.Windows.Forms.CheckBox _allowControl;
    private System.Windows.Forms.FlowLayoutPanel buttons;
    private System.Windows.Forms.Button _disconnect;
    private System.Windows.Forms.Button _sendFile;
    private System.Windows.Forms.Button _settings;
    private ObvaRio.Common.UI.TransferListView _transfers;
    private System.Windows.Forms.NotifyIcon _tray;
    private System.Windows.Forms.ContextMenuStrip trayMenu;
    private System.Windows.Forms.ToolStripMenuItem _trayOpen;
    private System.Windows.Forms.ToolStripMenuItem _trayExit;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        grid = new System.Windows.Forms.TableLayoutPanel();
        lblKey = new System.Windows.Forms.Label();
        keyPanel = new System.Windows.Forms.FlowLayoutPanel();
        _accessKey = new System.Windows.Forms.TextBox();
        _connect = new System.Windows.Forms.Button();
        _status = new System.Windows.Forms.Label();
        _allowControl = new System.Windows.Forms.CheckBox();
        buttons = new System.Windows.Forms.FlowLayoutPanel();
        _disconnect = new System.Windows.Forms.Button();
        _sendFile = new System.Windows.Forms.Button();
        _settings = new System.Windows.Forms.Button();
        _transfers = new ObvaRio.Common.UI.TransferListView(false);
        _tray = new System.Windows.Forms.NotifyIcon(components);
        trayMenu = new System.Windows.Forms.ContextMenuStrip(components);
        _trayOpen = new System.Windows.Forms.ToolStripMenuItem();
        _trayExit = new System.Windows.Forms.ToolStripMenuItem();
        grid.SuspendLayout();
        keyPanel.SuspendLayout();
        buttons.SuspendLayout();
        trayMenu.SuspendLayout();
        SuspendLayout();
        //
        // grid
        //
        grid.ColumnCount = 1;
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        grid.Controls.Add(lblKey, 0, 0);
        grid.Controls.Add(keyPanel, 0, 1);
        grid.Controls.Add(_status, 0, 2);
        grid.Controls.Add(_allowControl, 0, 3);
        grid.Controls.Add(buttons, 0, 4);
        grid.Controls.Add(_transfers, 0, 5);
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.Name = "grid";
        grid.RowCount = 6;
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        //
        // lblKey
        //
        lblKey.AutoSize = true;
        lblKey.Name = "lblKey";
        lblKey.Text = "상담원이 알려준 접속 키 8자리";
        //
        // keyPanel
        //
        keyPanel.AutoSize = true;
        keyPanel.Controls.Add(_accessKey);
        keyPanel.Controls.Add(_connect);
        keyPanel.Name = "keyPanel";
        //
        // _accessKey
        //
        _accessKey.Font = new System.Drawing.Font("Consolas", 16F);
        _accessKey.MaxLength = 16;
        _accessKey.Name = "_accessKey";
        _accessKey.Size = new System.Drawing.Size(200, 33);
        _accessKey.TabIndex = 0;
        //
        // _connect
        //
        _connect.Name = "_connect";
        _connect.Size = new System.Drawing.Size(100, 33);
        _connect.TabIndex = 1;
        _connect.Text = "연결";
        _connect.UseVisualStyleBackColor = true;
        _connect.Click += OnConnectClick;
        //
        // _status
        //
        _status.AutoSize = true;
        _status.ForeColor = System.Drawing.SystemColors.GrayText;
        _status.MaximumSize = new System.Drawing.Size(460, 0);
        _status.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        _status.Name = "_status";
        _status.Text = "연결되어 있지 않습니다.";
        //
        // _allowControl
        //
        _allowControl.AutoSize = true;
        _allowControl.Checked = true;
        _allowControl.Name = "_allowControl";
        _allowControl.TabIndex = 2;
        _allowControl.Text = "상담원이 이 PC의 마우스·키보드를 쓸 수 있게 허용";
        _allowControl.UseVisualStyleBackColor = true;
        _allowControl.CheckedChanged += OnAllowControlChanged;
        //
        // buttons
        //
        buttons.AutoSize = true;
        buttons.Controls.Add(_disconnect);
        buttons.Controls.Add(_sendFile);
        buttons.Controls.Add(_settings);
        buttons.Name = "buttons";
        //
        // _disconnect
        //
        _disconnect.AutoSize = true;
        _disconnect.Enabled = false;
        _disconnect.Name = "_disconnect";
        _disconnect.TabIndex = 3;
        _disconnect.Text = "연결 끊기";
        _disconnect.UseVisualStyleBackColor = true;
        _disconnect.Click += OnDisconnectClick;
        //
        // _sendFile
        //
        _sendFile.AutoSize = true;
        _sendFile.Enabled = false;
        _sendFile.Name = "_sendFile";
        _sendFile.TabIndex = 4;
        _sendFile.Text = "파일 보내기";
        _sendFile.UseVisualStyleBackColor = true;
        _sendFile.Click += OnSendFileClick;
        //
        // _settings
        //
        _settings.AutoSize = true;
        _settings.Name = "_settings";
        _settings.TabIndex = 5;
        _settings.Text = "설정";
        _settings.UseVisualStyleBackColor = true;
        _settings.Click += OnSettingsClick;
        //
        // _transfers
        //
        _transfers.Dock = System.Windows.Forms.DockStyle.Fill;
        _transfers.Name = "_transfers";
        //
        // _tray
        //
        _tray.ContextMenuStrip = trayMenu;
        _tray.Text = "TELBENEX PC Helper";
        _tray.DoubleClick += OnTrayOpenClick;
        //
        // trayMenu
        //
        trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { _trayOpen, _trayExit });
        trayMenu.Name = "trayMenu";
        //
        // _trayOpen
        //
        _trayOpen.Name = "_trayOpen";
        _trayOpen.Text = "열기";
        _trayOpen.Click += OnTrayOpenClick;
        //
        // _trayExit
        //
        _trayExit.Name = "_trayExit";
        _trayExit.Text = "끝내기";
        _trayExit.Click += OnTrayExitClick;
        //
        // MainForm
        //
        AcceptButton = _connect;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(480, 420);
        Controls.Add(grid);
        MinimumSize = new System.Drawing.Size(420, 360);
        Name = "MainForm";
        Padding = new System.Windows.Forms.Padding(12);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "TELBENEX PC Helper";
        grid.ResumeLayout(false);
        grid.PerformLayout();
        keyPanel.ResumeLayout(false);
        keyPanel.PerformLayout();
        buttons.ResumeLayout(false);
        buttons.PerformLayout();
        trayMenu.ResumeLayout(false);
        ResumeLayout(false);
    }
}
