/*
 * Shows a restart confirmation with a countdown and reports the user's choice through Accepted.
 * The timer starts only once the form is shown and fires every 1000 ms. Every button exit goes
 * through Finish, which stops the timer, records the answer and closes. Esc reaches cancel through
 * CancelButton, and closing from the title bar leaves Accepted at its default false.
 */
namespace ObvaRio.Client.UI;

/// <summary>
/// 상담원이 PC를 다시 시작하려 할 때 사용자에게 보여 주는 확인 창.
///
/// 기본 10초 동안 카운트다운하고, 사용자가 아무것도 누르지 않으면 승인한 것으로 봅니다.
/// '지금 다시 시작'/'취소' 버튼과 작업 중 문서 저장 당부, 다시 켜진 뒤 상담원 재연결 안내를 보여 줍니다.
/// </summary>
internal sealed class RestartNoticeForm : Form
{
    /// <summary>사용자가 아무것도 누르지 않으면 다시 시작하는 시간.</summary>
    public const int Seconds = 10;

    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel layout = null!;
    private Label lblTitle = null!;
    private Label lblMessage = null!;
    private Label _countdown = null!;
    private FlowLayoutPanel buttons = null!;
    private Button _restartNow = null!;
    private Button _cancel = null!;
    /// <summary>
    /// The timer is created with the components container, so Dispose releases it together with the
    /// form.
    /// </summary>
    private System.Windows.Forms.Timer _timer = null!;

    private int _left = Seconds;

    public RestartNoticeForm()
    {
        InitializeComponent();
        Icon = Brand.AppIcon;
        UpdateText();
    }

    /// <summary>다시 시작을 승인했거나 시간이 다 되었으면 <see langword="true"/>, 취소했으면 <see langword="false"/>.</summary>
    public bool Accepted { get; private set; }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // 다른 창 뒤에 묻히지 않도록 앞으로 가져옵니다.
        Activate();
        _timer.Start();
    }

    /// <summary>
    /// Starting from 10, the first tick shows 9; the tenth tick reaches 0 and accepts without
    /// refreshing the label.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        _left--;
        if (_left <= 0)
        {
            Finish(accepted: true);
            return;
        }
        UpdateText();
    }

    private void OnRestartNowClick(object? sender, EventArgs e) => Finish(accepted: true);

    private void OnCancelClick(object? sender, EventArgs e) => Finish(accepted: false);

    private void Finish(bool accepted)
    {
        _timer.Stop();
        Accepted = accepted;
        Close();
    }

    private void UpdateText()
        => _countdown.Text = $"{_left}초 뒤 다시 시작합니다.";

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // This covers closes that bypass Finish, such as the title bar button, so the timer stops
        // ticking on a closed form.
        _timer.Stop();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        layout = new TableLayoutPanel();
        lblTitle = new Label();
        lblMessage = new Label();
        _countdown = new Label();
        buttons = new FlowLayoutPanel();
        _restartNow = new Button();
        _cancel = new Button();
        _timer = new System.Windows.Forms.Timer(components);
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
        layout.Controls.Add(lblTitle, 0, 0);
        layout.Controls.Add(lblMessage, 0, 1);
        layout.Controls.Add(_countdown, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        //
        // lblTitle
        //
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
        lblTitle.ForeColor = Color.FromArgb(157, 52, 148);
        lblTitle.Name = "lblTitle";
        lblTitle.Text = "상담원이 이 PC를 다시 시작하려고 합니다";
        //
        // lblMessage
        //
        lblMessage.AutoSize = true;
        lblMessage.Margin = new Padding(3, 10, 3, 0);
        lblMessage.MaximumSize = new Size(440, 0);
        lblMessage.Name = "lblMessage";
        lblMessage.Text = "작업 중인 문서가 있으면 지금 저장해 주세요.\r\n다시 켜진 뒤 Windows에 로그인하면 상담원과 저절로 다시 연결됩니다.\r\n원하지 않으면 [취소]를 누르세요.";
        //
        // _countdown
        //
        _countdown.AutoSize = true;
        _countdown.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        _countdown.Margin = new Padding(3, 12, 3, 6);
        _countdown.Name = "_countdown";
        _countdown.Text = "10초 뒤 다시 시작합니다.";
        //
        // buttons
        //
        buttons.Anchor = AnchorStyles.Right;
        buttons.AutoSize = true;
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_restartNow);
        buttons.FlowDirection = FlowDirection.RightToLeft;
        buttons.Name = "buttons";
        //
        // _restartNow
        //
        _restartNow.AutoSize = true;
        _restartNow.Name = "_restartNow";
        _restartNow.Size = new Size(110, 30);
        _restartNow.TabIndex = 1;
        _restartNow.Text = "지금 다시 시작";
        _restartNow.UseVisualStyleBackColor = true;
        _restartNow.Click += OnRestartNowClick;
        //
        // _cancel
        //
        _cancel.Name = "_cancel";
        _cancel.Size = new Size(110, 30);
        _cancel.TabIndex = 0;
        _cancel.Text = "취소";
        _cancel.UseVisualStyleBackColor = true;
        _cancel.Click += OnCancelClick;
        //
        // _timer
        //
        _timer.Interval = 1000;
        _timer.Tick += OnTick;
        //
        // RestartNoticeForm
        //
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CancelButton = _cancel;
        Controls.Add(layout);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "RestartNoticeForm";
        Padding = new Padding(20);
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "ObvaRio - PC 다시 시작";
        TopMost = true;
        layout.ResumeLayout(false);
        layout.PerformLayout();
        buttons.ResumeLayout(false);
        buttons.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
