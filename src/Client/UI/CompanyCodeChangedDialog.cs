/*
 * Warns the user that the security code received for a company differs from the stored one, and
 * returns OK only after explicit confirmation. The three-argument constructor chains to the
 * parameterless one, so the controls exist before the code label is filled. The accept button
 * starts disabled and follows the check box. AcceptButton and CancelButton both point at cancel,
 * and cancel gets focus on show, so Enter and Esc both give DialogResult.Cancel.
 */
namespace ObvaRio.Client.UI;

/// <summary>
/// 세션 시작 시 보안 코드가 바뀐 것을 발견했을 때 띄우는 경고창.
/// </summary>
/// <remarks>
/// <para>
/// 코드는 상담원이 회사의 인증서를 새로 만들 때만 바뀌므로, 바뀌었다면 다음 두 경우뿐입니다.
/// </para>
/// <list type="number">
///   <item><description>상담원 회사가 인증서를 새로 만들었다 — 정상.</description></item>
///   <item><description>악성 프로그램·가로채기 등 위험한 상황.</description></item>
/// </list>
/// <para>
/// 그래서 사용자가 상담원에게 전화로 새 코드를 확인했다고 체크해야만 [새 코드로 바꾸기]를 누를 수 있고,
/// 기본 버튼은 [취소]입니다.
/// </para>
/// </remarks>
internal sealed class CompanyCodeChangedDialog : Form
{
    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel layout = null!;
    private Label lblMessage = null!;
    private Label lblCodes = null!;
    private CheckBox _confirmed = null!;
    private FlowLayoutPanel buttons = null!;
    private Button _accept = null!;
    private Button _cancel = null!;

    public CompanyCodeChangedDialog()
    {
        InitializeComponent();
        Icon = Brand.AppIcon;
        // This text replaces the short designer placeholder, and it must come after
        // InitializeComponent because the labels are null until then.
        lblMessage.Text = "상담원 회사의 보안 코드가 바뀌었습니다. 상담원에게 전화로 확인하세요.\n\n상담원 회사가 회사 인증서를 새로 만든 경우가 아니라면 해킹 시도일 수 있습니다.\n확실하지 않으면 [취소]를 누르세요. 저장된 보안 코드를 그대로 씁니다.";
    }

    /// <param name="companyName">상담원 회사 이름.</param>
    /// <param name="oldCode">사용자 PC에 저장되어 있던 코드.</param>
    /// <param name="newCode">상담원 쪽에서 새로 받은 코드.</param>
    public CompanyCodeChangedDialog(string companyName, string oldCode, string newCode) : this()
    {
        lblCodes.Text = $"회사: {companyName}\n저장된 보안 코드: {oldCode}\n새 보안 코드:       {newCode}";
    }

    /// <summary>
    /// Unticking the box disables accept again, so the OK result can only be reached while the box
    /// stays ticked.
    /// </summary>
    private void OnConfirmedChanged(object? sender, EventArgs e)
        => _accept.Enabled = _confirmed.Checked;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _cancel.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        layout = new TableLayoutPanel();
        lblMessage = new Label();
        lblCodes = new Label();
        _confirmed = new CheckBox();
        buttons = new FlowLayoutPanel();
        _accept = new Button();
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
        layout.RowCount = 4;
        layout.Controls.Add(lblMessage, 0, 0);
        layout.Controls.Add(lblCodes, 0, 1);
        layout.Controls.Add(_confirmed, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        //
        // lblMessage
        //
        lblMessage.AutoSize = true;
        lblMessage.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold);
        lblMessage.ForeColor = Color.Firebrick;
        lblMessage.MaximumSize = new Size(480, 0);
        lblMessage.Name = "lblMessage";
        lblMessage.Text = "상담원 회사의 보안 코드가 바뀌었습니다.";
        //
        // lblCodes
        //
        lblCodes.AutoSize = true;
        lblCodes.Font = new Font("Consolas", 10f);
        lblCodes.Margin = new Padding(3, 12, 3, 0);
        lblCodes.Name = "lblCodes";
        lblCodes.Text = "저장된 보안 코드 / 새 보안 코드";
        //
        // _confirmed
        //
        _confirmed.AutoSize = true;
        _confirmed.Margin = new Padding(3, 12, 3, 3);
        _confirmed.Name = "_confirmed";
        _confirmed.TabIndex = 2;
        _confirmed.Text = "상담원에게 전화로 새 보안 코드를 확인했습니다";
        _confirmed.UseVisualStyleBackColor = true;
        _confirmed.CheckedChanged += OnConfirmedChanged;
        //
        // buttons
        //
        buttons.Anchor = AnchorStyles.Right;
        buttons.AutoSize = true;
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_accept);
        buttons.FlowDirection = FlowDirection.RightToLeft;
        buttons.Margin = new Padding(3, 10, 3, 0);
        buttons.Name = "buttons";
        //
        // _accept
        //
        _accept.AutoSize = true;
        _accept.DialogResult = DialogResult.OK;
        _accept.Enabled = false;
        _accept.ForeColor = Color.Firebrick;
        _accept.Name = "_accept";
        _accept.Size = new Size(130, 28);
        _accept.TabIndex = 1;
        _accept.Text = "새 코드로 바꾸기";
        _accept.UseVisualStyleBackColor = true;
        //
        // _cancel
        //
        _cancel.DialogResult = DialogResult.Cancel;
        _cancel.Name = "_cancel";
        _cancel.Size = new Size(90, 28);
        _cancel.TabIndex = 0;
        _cancel.Text = "취소";
        _cancel.UseVisualStyleBackColor = true;
        //
        // CompanyCodeChangedDialog
        //
        AcceptButton = _cancel;
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CancelButton = _cancel;
        Controls.Add(layout);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "CompanyCodeChangedDialog";
        Padding = new Padding(16);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "경고 - 상담원 회사의 보안 코드가 바뀌었습니다";
        layout.ResumeLayout(false);
        layout.PerformLayout();
        buttons.ResumeLayout(false);
        buttons.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
