using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObvaRio.Common.UI;

/// <summary>
/// 숫자 키만 있는 PIN 확인창. 날짜 비밀번호는 오늘 날짜(ddMMyyyy)로 만든다.
/// WinForms 에는 키보드가 필요 없는 PIN 입력칸이 없어 직접 만든다.
/// </summary>
internal sealed class SettingsPin : Form
{
    private readonly Func<string, bool> _check;
    private readonly int _length;
    private readonly TextBox _display;
    private readonly Label _message;

    /// <summary>
    /// An empty suffix means the plain 8-digit day PIN.
    /// </summary>
    public static bool Ask(IWin32Window owner)
        => Ask(owner, "설정 잠금", "설정 비밀번호 8자리를 누르세요.", "");

    /// <summary>수정 잠금 — 오늘 날짜 8자리에 끝 자리 1을 붙인 9자리.</summary>
    public static bool AskEdit(IWin32Window owner)
        => Ask(owner, "수정 잠금", "수정 비밀번호 9자리를 입력하세요.", SettingsPinRule.EditSuffix);

    /// <summary>등록 해제 — 날짜와 상관없는 고정 4자리 번호로 확인하고, 별도 창·문구로 경고한다.</summary>
    public static bool AskUnregister(IWin32Window owner)
        => Ask(owner, "등록 해제",
            "고정 등록을 해제하려면 비밀번호 4자리를 누르세요.\n해제하면 상담원이 접속 키 없이 연결할 수 없습니다.",
            SettingsPinRule.UnregisterPin.Length, t => t == SettingsPinRule.UnregisterPin);

    // 수정은 오늘 날짜 + "1". 해제는 고정 4자리다. 두 값은 항상 다르므로 서로의 창으로는 풀리지 않는다.
    private static bool Ask(IWin32Window owner, string title, string prompt, string suffix)
        => Ask(owner, title, prompt, SettingsPinRule.DayPin(DateTime.Now).Length + suffix.Length,
            t => SettingsPinRule.Check(t, suffix, DateTime.Now));

    /// <summary>
    /// Returns true only when the check passed. Cancel, Esc or closing the window gives false.
    /// </summary>
    private static bool Ask(IWin32Window owner, string title, string prompt, int length, Func<string, bool> check)
    {
        // The expected PIN length comes from the caller, so typing stops at exactly that many
        // digits.
        using var pin = new SettingsPin(title, prompt, length, check);
        return pin.ShowDialog(owner) == DialogResult.OK;
    }

    private SettingsPin(string title, string prompt, int length, Func<string, bool> check)
    {
        _display = new TextBox
        {
            ReadOnly = true, UseSystemPasswordChar = true, TextAlign = HorizontalAlignment.Center,
            Font = new Font("Consolas", 18), Width = 228, Margin = new Padding(2, 2, 2, 8), TabStop = false
        };
        _message = new Label { AutoSize = true, Margin = new Padding(2, 0, 2, 8) };
        _check = check;
        _length = length;
        _message.Text = prompt;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        Icon = Brand.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(14);
        KeyPreview = true;

        // Layout: row 0 is the prompt, row 1 the display, rows 2–5 the 3×4 keypad, and row 6
        // Cancel.
        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true };
        grid.Controls.Add(_message, 0, 0);
        grid.SetColumnSpan(_message, 3);
        grid.Controls.Add(_display, 0, 1);
        grid.SetColumnSpan(_display, 3);
        string[] keys = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "지움", "0", "←"];
        for (int i = 0; i < keys.Length; i++)
        {
            var b = new Button
            {
                Text = keys[i], Size = new Size(72, 46), Margin = new Padding(2), TabStop = false,
                Font = new Font("Segoe UI", keys[i].Length == 1 ? 15 : 11,
                    keys[i].Length == 1 ? FontStyle.Bold : FontStyle.Regular),
                UseVisualStyleBackColor = true
            };
            // The key is copied per iteration so each click handler keeps its own label.
            var key = keys[i];
            b.Click += (_, _) => Press(key);
            grid.Controls.Add(b, i % 3, 2 + i / 3);
        }

        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Size = new Size(228, 36), Margin = new Padding(2, 8, 2, 2) };
        grid.Controls.Add(cancel, 0, 6);
        grid.SetColumnSpan(cancel, 3);
        CancelButton = cancel;
        Controls.Add(grid);
    }

    private void Press(string key)
    {
        var value = _display.Text;
        // Digits past the required length are ignored, not appended.
        value = key switch
        {
            "지움" => "",
            "←" => value.Length == 0 ? "" : value[..^1],
            _ when value.Length < _length => value + key,
            _ => value
        };
        _display.Text = value;
        // The check runs automatically once the length is reached, with no confirm key. A wrong
        // entry clears the display and shows the error so the user can retry.
        if (value.Length < _length) return;
        if (_check(value)) { DialogResult = DialogResult.OK; return; }
        _display.Text = "";
        _message.Text = "비밀번호가 맞지 않습니다. 다시 누르세요.";
        _message.ForeColor = Color.Firebrick;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // With KeyPreview on, the form sees physical digit and Backspace keys even though the
        // display is read-only.
        if (e.KeyChar is >= '0' and <= '9') Press(e.KeyChar.ToString());
        else if (e.KeyChar == '\b') Press("←");
        base.OnKeyPress(e);
    }
}

/// <summary>PIN 검사를 한 곳으로 모은다(WinForms 참조 없이 단위 테스트 가능).</summary>
internal static class SettingsPinRule
{
    /// <summary>고객 PC 수정 잠금 — 오늘 날짜 8자리 + 끝 자리 1.</summary>
    public const string EditSuffix = "1";
    /// <summary>고객 PC 등록 해제 — 날짜와 상관없는 고정 번호.</summary>
    public const string UnregisterPin = "3601";

    /// <summary>
    /// Invariant culture keeps the digits as day, month, year in eight characters, whatever the
    /// system locale.
    /// </summary>
    public static string DayPin(DateTime now) => now.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The expected value is recomputed on each call, so the valid PIN changes at local midnight.
    /// </summary>
    public static bool Check(string input, string suffix, DateTime now) => input == DayPin(now) + suffix;
}
