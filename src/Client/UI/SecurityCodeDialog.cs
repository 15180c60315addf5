/*
 * Shows a dialog where the user types a security code that was read aloud, and accepts it only if
 * it matches the stored certificate hash. The two-argument constructor stores the hash and
 * switches the title, text and colour for the changed-certificate case. OnOkClick checks the
 * code's format first, then compares it through AuthCrypto. After too many wrong codes, the dialog
 * closes with Cancel.
 */
using ObvaRio.Shared;

namespace ObvaRio.Client.UI;

/// <summary>
/// CTRL Client의 "보안 코드 확인" 창.
/// 관리자를 처음 보거나 관리자 인증서가 바뀌었을 때, 상담원이 관리자 화면의 보안 코드를
/// 전화로 읽어 주면 그것이 인증서 해시와 일치하는지 확인한다.
///
/// [SECURITY] 비교 대상은 CTRL Client가 가진 인증서 해시다.
/// </summary>
internal sealed class SecurityCodeDialog : Form
{
    /// <summary>
    /// Wrong codes allowed before giving up; _tries is never reset, so attempts count across the
    /// dialog's whole lifetime.
    /// </summary>
    private const int MaxTries = 3;

    private readonly byte[] _certificateHash;
    private int _tries;

    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel layout = null!;
    private Label lblMessage = null!;
    private Label lblPrompt = null!;
    private TextBox _code = null!;
    private Label _error = null!;
    private FlowLayoutPanel buttons = null!;
    private Button _ok = null!;
    private Button _cancel = null!;

    public SecurityCodeDialog()
    {
        InitializeComponent();
        Icon = Brand.AppIcon;
        _certificateHash = Array.Empty<byte>();
    }

    /// <param name="certificateHash">CTRL Client가 가진 관리자 인증서 해시.</param>
    /// <param name="changed">관리자 인증서가 바뀐 경우 — 문구와 강조를 경고용으로 바꾼다.</param>
    public SecurityCodeDialog(byte[] certificateHash, bool changed) : this()
    {
        _certificateHash = certificateHash;

        Text = changed ? "경고 - 관리자 보안 코드가 바뀌었습니다" : "관리자 보안 코드 확인";
        lblMessage.Text = changed
            ? "이 관리자 주소의 보안 코드가 지난번과 다릅니다.\n" +
              "관리자 PC를 새로 설치한 경우가 아니라면 해킹 시도일 수 있습니다.\n" +
              "확실하지 않으면 [취소]를 누르고 TELBENEX 고객센터에 확인해 주세요.\n\n" +
              "상담원에게 새 보안 코드를 듣고 입력해 주세요."
            : "처음 연결하는 관리자입니다.\nTELBENEX 상담원에게 보안 코드(24자리)를 듣고 그대로 입력해 주세요.\n코드가 맞아야 연결됩니다.";
        lblMessage.ForeColor = changed ? Color.Firebrick : SystemColors.ControlText;
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        var formatError = AuthCrypto.SecurityCodeFormatError(_code.Text);
        // A malformed code returns here, before _tries is incremented, so format mistakes never
        // use up an attempt.
        if (formatError is not null)
        {
            _error.Text = formatError;
            _code.SelectAll();
            _code.Focus();
            return;
        }

        if (AuthCrypto.SecurityCodeMatches(_code.Text, _certificateHash))
        {
            // When the form is shown with ShowDialog, setting DialogResult closes it.
            DialogResult = DialogResult.OK;
            return;
        }

        // With MaxTries 3, the first and second mismatches fall through to the error label, and
        // the third ends the dialog as Cancel.
        if (++_tries >= MaxTries)
        {
            MessageBox.Show(this,
                "보안 코드가 맞지 않아 연결하지 않습니다.\n주소와 보안 코드를 상담원에게 다시 확인해 주세요.",
                "연결 중단",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.Cancel;
            return;
        }

        // After a second wrong code, the label shows "(2/3)".
        _error.Text = $"보안 코드가 맞지 않습니다. ({_tries}/{MaxTries})";
        _code.SelectAll();
        _code.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// _ok has no DialogResult of its own, so Enter, which goes through AcceptButton, runs
    /// OnOkClick's checks instead of closing the dialog directly.
    /// </summary>
    private void InitializeComponent()
    {
        layout = new TableLayoutPanel();
        lblMessage = new Label();
        lblPrompt = new Label();
        _code = new TextBox();
        _error = new Label();
        buttons = new FlowLayoutPanel();
        _ok = new Button();
        _cancel = new Button();
        layout.SuspendLayout();
        buttons.SuspendLayout();
        SuspendLayout();
        //
        // layout
        //
        layout.AutoSize = true;
        layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        layout.ColumnCount = 1;
        layout.ColumnStyles.Add(new ColumnStyle());
        layout.Dock = DockStyle.Fill;
        layout.Name = "layout";
        layout.RowCount = 5;
        layout.Controls.Add(lblMessage, 0, 0);
        layout.Controls.Add(lblPrompt, 0, 1);
        layout.Controls.Add(_code, 0, 2);
        layout.Controls.Add(_error, 0, 3);
        layout.Controls.Add(buttons, 0, 4);
        //
        // lblMessage
        //
        lblMessage.AutoSize = true;
        lblMessage.MaximumSize = new Size(440, 0);
        lblMessage.Name = "lblMessage";
        lblMessage.Text = "보안 코드를 입력해 주세요.";
        //
        // lblPrompt
        //
        lblPrompt.AutoSize = true;
        lblPrompt.Margin = new Padding(3, 12, 3, 0);
        lblPrompt.Name = "lblPrompt";
        lblPrompt.Text = "보안 코드 24자리 (예: 3F2A-91C0-7B4E-0D5C-A817-E2F6)";
        //
        // _code
        //
        _code.CharacterCasing = CharacterCasing.Upper;
        _code.MaxLength = 64;
        _code.Name = "_code";
        _code.Size = new Size(320, 23);
        _code.TabIndex = 0;
        //
        // _error
        //
        _error.AutoSize = true;
        _error.ForeColor = Color.Firebrick;
        _error.Name = "_error";
        //
        // buttons
        //
        buttons.Anchor = AnchorStyles.Right;
        buttons.AutoSize = true;
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_ok);
        buttons.FlowDirection = FlowDirection.RightToLeft;
        buttons.Name = "buttons";
        //
        // _ok
        //
        _ok.Name = "_ok";
        _ok.Size = new Size(90, 25);
        _ok.TabIndex = 1;
        _ok.Text = "확인";
        _ok.UseVisualStyleBackColor = true;
        _ok.Click += OnOkClick;
        //
        // _cancel
        //
        _cancel.DialogResult = DialogResult.Cancel;
        _cancel.Name = "_cancel";
        _cancel.Size = new Size(90, 25);
        _cancel.TabIndex = 2;
        _cancel.Text = "취소";
        _cancel.UseVisualStyleBackColor = true;
        //
        // SecurityCodeDialog
        //
        AcceptButton = _ok;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CancelButton = _cancel;
        Controls.Add(layout);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SecurityCodeDialog";
        Padding = new Padding(16);
        StartPosition = FormStartPosition.CenterParent;
        Text = "관리자 보안 코드 확인";
        layout.ResumeLayout(false);
        layout.PerformLayout();
        buttons.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
