namespace ObvaRio.Client.UI;

partial class SettingsForm
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.TableLayoutPanel grid;
    private System.Windows.Forms.CheckBox _useRelay;
    private System.Windows.Forms.Label lblAddr;
    private System.Windows.Forms.FlowLayoutPanel addressPanel;
    private System.Windows.Forms.TextBox _address;
    private System.Windows.Forms.Button _addressEdit;
    private System.Windows.Forms.Label lblCompany;
    private System.Windows.Forms.FlowLayoutPanel companyPanel;
    private System.Windows.Forms.TextBox _companyCode;
    private System.Windows.Forms.Button _companyCheck;
    private System.Windows.Forms.Label _companyStatus;
    private System.Windows.Forms.CheckBox _advanced;
    private System.Windows.Forms.Label lblCode;
    private System.Windows.Forms.TextBox _securityCode;
    private System.Windows.Forms.GroupBox fixedBox;
    private System.Windows.Forms.TableLayoutPanel fixedLayout;
    private System.Windows.Forms.Label lblFixedName;
    private System.Windows.Forms.TextBox _fixedName;
    private System.Windows.Forms.Label lblFixedCategory;
    private System.Windows.Forms.TextBox _fixedCategory;
    private System.Windows.Forms.Label lblFixedKey;
    private System.Windows.Forms.TextBox _fixedKey;
    private System.Windows.Forms.FlowLayoutPanel fixedButtons;
    private System.Windows.Forms.Button _fixedRegister;
    private System.Windows.Forms.Button _fixedRemove;
    private System.Windows.Forms.Label _fixedStatus;
    private System.Windows.Forms.CheckBox _autoStart;
    private System.Windows.Forms.FlowLayoutPanel elevationPanel;
    private System.Windows.Forms.Label _elevationStatus;
    private System.Windows.Forms.Button _elevate;
    private System.Windows.Forms.FlowLayoutPanel buttons;
    private System.Windows.Forms.Button _cancel;
    private System.Windows.Forms.Button _save;
    private System.Windows.Forms.Timer _timer;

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
        _useRelay = new System.Windows.Forms.CheckBox();
        lblAddr = new System.Windows.Forms.Label();
        addressPanel = new System.Windows.Forms.FlowLayoutPanel();
        _address = new System.Windows.Forms.TextBox();
        _addressEdit = new System.Windows.Forms.Button();
        lblCompany = new System.Windows.Forms.Label();
        companyPanel = new System.Windows.Forms.FlowLayoutPanel();
        _companyCode = new System.Windows.Forms.TextBox();
        _companyCheck = new System.Windows.Forms.Button();
        _companyStatus = new System.Windows.Forms.Label();
        _advanced = new System.Windows.Forms.CheckBox();
        lblCode = new System.Windows.Forms.Label();
        _securityCode = new System.Windows.Forms.TextBox();
        fixedBox = new System.Windows.Forms.GroupBox();
        fixedLayout = new System.Windows.Forms.TableLayoutPanel();
        lblFixedName = new System.Windows.Forms.Label();
        _fixedName = new System.Windows.Forms.TextBox();
        lblFixedCategory = new System.Windows.Forms.Label();
        _fixedCategory = new System.Windows.Forms.TextBox();
        lblFixedKey = new System.Windows.Forms.Label();
        _fixedKey = new System.Windows.Forms.TextBox();
        fixedButtons = new System.Windows.Forms.FlowLayoutPanel();
        _fixedRegister = new System.Windows.Forms.Button();
        _fixedRemove = new System.Windows.Forms.Button();
        _fixedStatus = new System.Windows.Forms.Label();
        _autoStart = new System.Windows.Forms.CheckBox();
        elevationPanel = new System.Windows.Forms.FlowLayoutPanel();
        _elevationStatus = new System.Windows.Forms.Label();
        _elevate = new System.Windows.Forms.Button();
        buttons = new System.Windows.Forms.FlowLayoutPanel();
        _cancel = new System.Windows.Forms.Button();
        _save = new System.Windows.Forms.Button();
        _timer = new System.Windows.Forms.Timer(components);
        grid.SuspendLayout();
        addressPanel.SuspendLayout();
        companyPanel.SuspendLayout();
        fixedBox.SuspendLayout();
        fixedLayout.SuspendLayout();
        fixedButtons.SuspendLayout();
        elevationPanel.SuspendLayout();
        buttons.SuspendLayout();
        SuspendLayout();
        // 
        // grid
        //
        grid.ColumnCount = 2;
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        grid.Controls.Add(_useRelay, 0, 0);
        grid.SetColumnSpan(_useRelay, 2);
        grid.Controls.Add(lblAddr, 0, 1);
        grid.Controls.Add(addressPanel, 1, 1);
        grid.Controls.Add(lblCompany, 0, 2);
        grid.Controls.Add(companyPanel, 1, 2);
        grid.Controls.Add(_companyStatus, 0, 3);
        grid.SetColumnSpan(_companyStatus, 2);
        grid.Controls.Add(_advanced, 0, 4);
        grid.SetColumnSpan(_advanced, 2);
        grid.Controls.Add(lblCode, 0, 5);
        grid.Controls.Add(_securityCode, 1, 5);
        grid.Controls.Add(fixedBox, 0, 6);
        grid.SetColumnSpan(fixedBox, 2);
        grid.Controls.Add(buttons, 0, 8);
        grid.SetColumnSpan(buttons, 2);
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.Name = "grid";
        grid.RowCount = 9;
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        grid.RowStyles.Add(new System.Windows.Forms.RowStyle());
        // 
        // _useRelay
        //
        _useRelay.AutoSize = true;
        _useRelay.Margin = new System.Windows.Forms.Padding(3, 0, 3, 6);
        _useRelay.Name = "_useRelay";
        _useRelay.TabIndex = 0;
        _useRelay.Text = "중계 서버로 연결 (외부에서 접속할 때 — 상담원 안내)";
        _useRelay.UseVisualStyleBackColor = true;
        _useRelay.CheckedChanged += OnUseRelayChanged;
        // 
        // lblAddr
        //
        lblAddr.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblAddr.AutoSize = true;
        lblAddr.Name = "lblAddr";
        lblAddr.Text = "관리자 주소";
        // 
        // addressPanel
        //
        addressPanel.AutoSize = true;
        addressPanel.Controls.Add(_address);
        addressPanel.Controls.Add(_addressEdit);
        addressPanel.Margin = new System.Windows.Forms.Padding(0);
        addressPanel.Name = "addressPanel";
        addressPanel.WrapContents = false;
        // 
        // _address
        //
        _address.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _address.Name = "_address";
        _address.Size = new System.Drawing.Size(280, 23);
        _address.TabIndex = 1;
        // 
        // _addressEdit
        //
        _addressEdit.AutoSize = true;
        _addressEdit.Name = "_addressEdit";
        _addressEdit.TabIndex = 2;
        _addressEdit.Text = "수정";
        _addressEdit.UseVisualStyleBackColor = true;
        _addressEdit.Click += OnAddressEditClick;
        // 
        // lblCompany
        //
        lblCompany.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCompany.AutoSize = true;
        lblCompany.Name = "lblCompany";
        lblCompany.Text = "회사 코드";
        lblCompany.Visible = false;
        // 
        // companyPanel
        //
        companyPanel.AutoSize = true;
        companyPanel.Controls.Add(_companyCode);
        companyPanel.Controls.Add(_companyCheck);
        companyPanel.Margin = new System.Windows.Forms.Padding(0);
        companyPanel.Name = "companyPanel";
        companyPanel.Visible = false;
        companyPanel.WrapContents = false;
        // 
        // _companyCode
        //
        _companyCode.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _companyCode.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
        _companyCode.Font = new System.Drawing.Font("Consolas", 12F);
        _companyCode.MaxLength = 9;
        _companyCode.Name = "_companyCode";
        _companyCode.PlaceholderText = "ABCD";
        _companyCode.Size = new System.Drawing.Size(90, 26);
        _companyCode.TabIndex = 3;
        // 
        // _companyCheck
        //
        _companyCheck.AutoSize = true;
        _companyCheck.Name = "_companyCheck";
        _companyCheck.TabIndex = 4;
        _companyCheck.Text = "확인";
        _companyCheck.UseVisualStyleBackColor = true;
        _companyCheck.Click += OnCompanyCheckClick;
        // 
        // _companyStatus
        //
        _companyStatus.AutoSize = true;
        _companyStatus.ForeColor = System.Drawing.SystemColors.GrayText;
        _companyStatus.Margin = new System.Windows.Forms.Padding(3, 2, 3, 4);
        _companyStatus.MaximumSize = new System.Drawing.Size(520, 0);
        _companyStatus.Name = "_companyStatus";
        _companyStatus.Text = "상담원이 알려준 회사 코드(영문 4자리)를 넣고 [확인]";
        _companyStatus.Visible = false;
        // 
        // _advanced
        //
        _advanced.AutoSize = true;
        _advanced.Name = "_advanced";
        _advanced.TabIndex = 5;
        _advanced.Text = "[고급] 보안 코드 24자리 직접 입력";
        _advanced.UseVisualStyleBackColor = true;
        _advanced.Visible = false;
        _advanced.CheckedChanged += OnAdvancedChanged;
        // 
        // lblCode
        //
        lblCode.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCode.AutoSize = true;
        lblCode.Name = "lblCode";
        lblCode.Text = "보안 코드";
        // 
        // _securityCode
        //
        _securityCode.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _securityCode.Font = new System.Drawing.Font("Consolas", 12F);
        _securityCode.MaxLength = 64;
        _securityCode.Name = "_securityCode";
        _securityCode.Size = new System.Drawing.Size(320, 26);
        _securityCode.TabIndex = 2;
        // 
        // fixedBox
        //
        fixedBox.AutoSize = true;
        fixedBox.Controls.Add(fixedLayout);
        fixedBox.Dock = System.Windows.Forms.DockStyle.Fill;
        fixedBox.Margin = new System.Windows.Forms.Padding(3, 14, 3, 3);
        fixedBox.Name = "fixedBox";
        fixedBox.Padding = new System.Windows.Forms.Padding(8, 4, 8, 6);
        fixedBox.TabStop = false;
        fixedBox.Text = "고정 등록 (상담원이 접속 키 없이 바로 연결)";
        // 
        // fixedLayout
        //
        fixedLayout.AutoSize = true;
        fixedLayout.ColumnCount = 2;
        fixedLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        fixedLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        fixedLayout.Controls.Add(lblFixedName, 0, 0);
        fixedLayout.Controls.Add(_fixedName, 1, 0);
        fixedLayout.Controls.Add(lblFixedCategory, 0, 1);
        fixedLayout.Controls.Add(_fixedCategory, 1, 1);
        fixedLayout.Controls.Add(lblFixedKey, 0, 2);
        fixedLayout.Controls.Add(_fixedKey, 1, 2);
        fixedLayout.Controls.Add(fixedButtons, 1, 3);
        fixedLayout.Controls.Add(_fixedStatus, 0, 4);
        fixedLayout.SetColumnSpan(_fixedStatus, 2);
        fixedLayout.Controls.Add(_autoStart, 0, 5);
        fixedLayout.SetColumnSpan(_autoStart, 2);
        fixedLayout.Controls.Add(elevationPanel, 0, 6);
        fixedLayout.SetColumnSpan(elevationPanel, 2);
        fixedLayout.Dock = System.Windows.Forms.DockStyle.Fill;
        fixedLayout.Name = "fixedLayout";
        fixedLayout.RowCount = 7;
        fixedLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
        fixedLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
        fixedLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
        fixedLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
        fixedLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
        fixedLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
        fixedLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
        // 
        // lblFixedName
        //
        lblFixedName.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblFixedName.AutoSize = true;
        lblFixedName.Name = "lblFixedName";
        lblFixedName.Text = "PC 이름";
        // 
        // _fixedName
        //
        _fixedName.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _fixedName.MaxLength = 40;
        _fixedName.Name = "_fixedName";
        _fixedName.PlaceholderText = "예: 강남점 카운터";
        _fixedName.Size = new System.Drawing.Size(220, 23);
        _fixedName.TabIndex = 3;
        // 
        // lblFixedCategory
        //
        lblFixedCategory.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblFixedCategory.AutoSize = true;
        lblFixedCategory.Name = "lblFixedCategory";
        lblFixedCategory.Text = "분류 (선택)";
        // 
        // _fixedCategory
        //
        _fixedCategory.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _fixedCategory.MaxLength = 30;
        _fixedCategory.Name = "_fixedCategory";
        _fixedCategory.PlaceholderText = "예: 강남점, 본사, 키오스크 (비워도 됨)";
        _fixedCategory.Size = new System.Drawing.Size(220, 23);
        _fixedCategory.TabIndex = 4;
        // 
        // lblFixedKey
        //
        lblFixedKey.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblFixedKey.AutoSize = true;
        lblFixedKey.Name = "lblFixedKey";
        lblFixedKey.Text = "접속 키 (등록할 때만)";
        // 
        // _fixedKey
        //
        _fixedKey.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _fixedKey.Font = new System.Drawing.Font("Consolas", 12F);
        _fixedKey.MaxLength = 9;
        _fixedKey.Name = "_fixedKey";
        _fixedKey.Size = new System.Drawing.Size(130, 26);
        _fixedKey.TabIndex = 5;
        // 
        // fixedButtons
        //
        fixedButtons.AutoSize = true;
        fixedButtons.Controls.Add(_fixedRegister);
        fixedButtons.Controls.Add(_fixedRemove);
        fixedButtons.Margin = new System.Windows.Forms.Padding(0);
        fixedButtons.Name = "fixedButtons";
        // 
        // _fixedRegister
        //
        _fixedRegister.AutoSize = true;
        _fixedRegister.Name = "_fixedRegister";
        _fixedRegister.TabIndex = 6;
        _fixedRegister.Text = "고정 등록";
        _fixedRegister.UseVisualStyleBackColor = true;
        _fixedRegister.Click += OnFixedRegisterClick;
        // 
        // _fixedRemove
        //
        _fixedRemove.AutoSize = true;
        _fixedRemove.Name = "_fixedRemove";
        _fixedRemove.TabIndex = 7;
        _fixedRemove.Text = "등록 해제";
        _fixedRemove.UseVisualStyleBackColor = true;
        _fixedRemove.Click += OnFixedRemoveClick;
        // 
        // _fixedStatus
        //
        _fixedStatus.AutoSize = true;
        _fixedStatus.ForeColor = System.Drawing.SystemColors.GrayText;
        _fixedStatus.Margin = new System.Windows.Forms.Padding(3, 6, 3, 2);
        _fixedStatus.MaximumSize = new System.Drawing.Size(500, 0);
        _fixedStatus.Name = "_fixedStatus";
        _fixedStatus.Text = "등록 안 됨";
        // 
        // _autoStart
        //
        _autoStart.AutoSize = true;
        _autoStart.Name = "_autoStart";
        _autoStart.TabIndex = 8;
        _autoStart.Text = "Windows를 켤 때 자동으로 실행 (작업 표시줄 오른쪽 아이콘으로 대기)";
        _autoStart.UseVisualStyleBackColor = true;
        _autoStart.CheckedChanged += OnAutoStartChanged;
        // 
        // elevationPanel
        //
        elevationPanel.AutoSize = true;
        elevationPanel.Controls.Add(_elevationStatus);
        elevationPanel.Controls.Add(_elevate);
        elevationPanel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        elevationPanel.Name = "elevationPanel";
        elevationPanel.WrapContents = false;
        // 
        // _elevationStatus
        //
        _elevationStatus.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _elevationStatus.AutoSize = true;
        _elevationStatus.ForeColor = System.Drawing.SystemColors.GrayText;
        _elevationStatus.MaximumSize = new System.Drawing.Size(360, 0);
        _elevationStatus.Name = "_elevationStatus";
        _elevationStatus.Text = "자동 실행: 꺼짐";
        // 
        // _elevate
        //
        _elevate.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _elevate.AutoSize = true;
        _elevate.Name = "_elevate";
        _elevate.TabIndex = 9;
        _elevate.Text = "관리자 권한으로 바꾸기";
        _elevate.UseVisualStyleBackColor = true;
        _elevate.Visible = false;
        _elevate.Click += OnElevateClick;
        // 
        // buttons
        //
        buttons.AutoSize = true;
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_save);
        buttons.Dock = System.Windows.Forms.DockStyle.Fill;
        buttons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        buttons.Margin = new System.Windows.Forms.Padding(0, 10, 0, 0);
        buttons.Name = "buttons";
        // 
        // _cancel
        //
        _cancel.Name = "_cancel";
        _cancel.Size = new System.Drawing.Size(90, 30);
        _cancel.TabIndex = 10;
        _cancel.Text = "취소";
        _cancel.UseVisualStyleBackColor = true;
        _cancel.Click += OnCancelClick;
        // 
        // _save
        //
        _save.Name = "_save";
        _save.Size = new System.Drawing.Size(90, 30);
        _save.TabIndex = 9;
        _save.Text = "저장";
        _save.UseVisualStyleBackColor = true;
        _save.Click += OnSaveClick;
        // 
        // _timer
        //
        _timer.Interval = 1000;
        _timer.Tick += OnTimerTick;
        // 
        // SettingsForm
        //
        AcceptButton = _save;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = _cancel;
        ClientSize = new System.Drawing.Size(560, 496);
        Controls.Add(grid);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SettingsForm";
        Padding = new System.Windows.Forms.Padding(16);
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "설정";
        fixedButtons.ResumeLayout(false);
        fixedButtons.PerformLayout();
        elevationPanel.ResumeLayout(false);
        elevationPanel.PerformLayout();
        fixedLayout.ResumeLayout(false);
        fixedLayout.PerformLayout();
        fixedBox.ResumeLayout(false);
        fixedBox.PerformLayout();
        buttons.ResumeLayout(false);
        addressPanel.ResumeLayout(false);
        addressPanel.PerformLayout();
        companyPanel.ResumeLayout(false);
        companyPanel.PerformLayout();
        grid.ResumeLayout(false);
        grid.PerformLayout();
        ResumeLayout(false);
    }
}
