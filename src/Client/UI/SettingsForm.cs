/*
 * Edits the client's connection settings in a modal dialog: a direct or relay address, a security
 * code, an optional company-code lookup that fills in that code, and fixed registration of this PC
 * with its auto-start mode. The constructor that takes settings and host copies values into the
 * controls and starts a one-second timer that keeps the fixed-registration panel current;
 * OnFormClosed stops it and cancels pending work. Address text is held per mode in two buffers, so
 * toggling relay mode keeps both. Save and registration validate input first, then call Store to
 * write the fields back to ClientSettings and save them.
 */
using System.Net.Sockets;
using System.Linq;
using System.Security.Authentication;
using ObvaRio.Client.Network;
using ObvaRio.Client.Platform;
using ObvaRio.Client.Support;
using ObvaRio.Common;
using ObvaRio.Common.UI;
using ObvaRio.Shared;

namespace ObvaRio.Client.UI;

sealed partial class SettingsForm : Form
{
    /// <summary>
    /// Null only when the parameterless constructor is used; handlers that check it return early,
    /// and the others use the null-forgiving operator.
    /// </summary>
    private readonly ClientSettings? _settings;
    /// <summary>
    /// Owns the registration, the online state and the auto-start task; the form reads these from
    /// it on each timer tick and after each action.
    /// </summary>
    private readonly IFixedHost? _host;
    /// <summary>
    /// The mode whose address is currently in the text box; it lags _useRelay.Checked until
    /// OnUseRelayChanged copies the typed text into the old mode's buffer.
    /// </summary>
    private bool _shownRelay;
    /// <summary>
    /// Per-mode address buffers; KeepTypedAddress copies the text box into the one matching
    /// _shownRelay, and Store writes both to the settings.
    /// </summary>
    private string _directAddress = "";
    private string _relayAddress = "";
    /// <summary>
    /// Set after SettingsPin.AskEdit succeeds, so a saved relay address is shown and editable;
    /// cleared again after a successful registration.
    /// </summary>
    private bool _relayUnlocked;
    /// <summary>
    /// Non-null while RegisterAsync runs: UpdateFixed keeps the register button disabled, and the
    /// timer leaves the progress text alone.
    /// </summary>
    private CancellationTokenSource? _registerCts;
    // 상태 줄이 마지막으로 본 등록·연결 상태 — 이것이 바뀔 때만 타이머가 상태 줄을 새로 쓴다
    private (bool Registered, bool Online) _fixedState;

    // 회사 코드 모드 — 회사 코드 하나로 조회해 보안 코드를 채운다.
    private readonly bool _companyMode = CompanyCodeLookup.Enabled;

    // 최근에 확인된 회사 코드와 보안 코드 — 저장하면 설정에 함께 들어간다
    private string _pinnedCompany = "", _pinnedName = "", _pinnedCode = "";
    /// <summary>
    /// Time of the last confirmed lookup, loaded from settings or set by Pin; Store saves it only
    /// together with a matching pinned company.
    /// </summary>
    private DateTime? _checkedUtc;
    /// <summary>
    /// True once a lookup pinned or reconfirmed a company in this session, which lets
    /// PrepareCompanyAsync skip a repeat lookup for the same code.
    /// </summary>
    private bool _lookedUp;
    /// <summary>
    /// Non-null while CheckCompanyAsync awaits the lookup; a second check or a save returns early
    /// while it is set.
    /// </summary>
    private CancellationTokenSource? _lookupCts;
    /// <summary>
    /// Client height before the company-mode rows appear; FitHeight never shrinks the form below
    /// it.
    /// </summary>
    private int _baseHeight;

    /// <summary>
    /// Builds only the controls, as used for the designer preview; it leaves _settings and _host
    /// null and does not start the timer.
    /// </summary>
    public SettingsForm()
    {
        InitializeComponent();
        Icon = Brand.AppIcon;
    }

    /// <summary>
    /// _shownRelay is set before _useRelay.Checked, so the CheckedChanged handler that fires finds
    /// them equal and only refreshes the label and code field.
    /// </summary>
    public SettingsForm(ClientSettings settings, IFixedHost host) : this()
    {
        _settings = settings;
        _host = host;
        _directAddress = settings.DirectAddress;
        _relayAddress = settings.RelayAddress;
        _securityCode.Text = settings.SecurityCode;
        _shownRelay = settings.UseRelay;
        _useRelay.Checked = settings.UseRelay;
        // Setting Checked raises OnAutoStartChanged, which returns at once because the box already
        // matches the host.
        _autoStart.Checked = host.AutoStartEnabled;
        ShowAddress();
        UpdateRelayFields();
        if (_companyMode) SetupCompanyMode();
        UpdateFixed();
        // Started only once every control reflects the settings, so the first tick compares
        // against the _fixedState that UpdateFixed has just recorded.
        _timer.Start();
    }

    // 회사 코드 모드의 입력 칸. 보안 코드 칸은 [고급]을 켤 때만 보이고,
    // 상담원이 주는 회사 코드 입력 칸이 보인다.
    // 이미 확인해 둔 회사 코드가 설정에 있으면 가져온다 —
    // 단, 저장된 보안 코드가 올바른 형식일 때만이다.
    private void SetupCompanyMode()
    {
        // Taken before the extra rows are shown, so FitHeight grows the form from this base.
        _baseHeight = ClientSize.Height;
        lblCompany.Visible = companyPanel.Visible =
            _companyStatus.Visible = _advanced.Visible = true;
        // A saved company is restored only when the saved security code passes the format check;
        // otherwise a non-empty saved code is shown in the advanced field and the company box
        // stays empty.
        if (_settings!.CompanyCode.Length > 0 &&
            AuthCrypto.SecurityCodeFormatError(_settings.SecurityCode) == null)
        {
            _pinnedCompany = _settings.CompanyCode;
            _pinnedName = _settings.CompanyName;
            _pinnedCode = _settings.SecurityCode;
            _checkedUtc = _settings.CompanyCheckedUtc;
            _companyCode.Text = _settings.CompanyCode;
            SetCompanyStatus(CompanyCodeLookup.Describe(_pinnedName, _pinnedCode), false, Color.SeaGreen);
        }
        else if (_settings.SecurityCode.Length > 0)
        {
            _advanced.Checked = true;                        // 이전에 넣어 둔 코드가 있으면 그대로 보여 준다
            SetCompanyStatus("보안 코드를 직접 넣어 두었습니다 ([고급]). 회사 코드를 넣고 [확인]을 눌러도 됩니다.");
        }
        // Shows the code field only when the advanced box is checked, then fits the form height.
        UpdateAdvanced();
    }

    private void OnUseRelayChanged(object? sender, EventArgs e)
    {
        if (_settings is null) return;                        // Designer preview
        // When the box actually flips, the text box still holds the old mode's address, so it is
        // saved into that buffer before ShowAddress loads the other one.
        if (_useRelay.Checked != _shownRelay)
        {
            KeepTypedAddress();                               // keep whatever was being typed
            _shownRelay = _useRelay.Checked;
            ShowAddress();
        }
        UpdateRelayFields();
    }

    private void OnAddressEditClick(object? sender, EventArgs e)
    {
        // Unlocking is gated by SettingsPin.AskEdit; only after it succeeds does the saved relay
        // address become visible and editable.
        if (_settings is null || !SettingsPin.AskEdit(this)) return;
        _relayUnlocked = true;
        ShowAddress();
        _address.Focus();
        _address.SelectAll();
    }

    /// <summary>
    /// The bool result is ignored here because CheckCompanyAsync reports every outcome on the
    /// company status line.
    /// </summary>
    private async void OnCompanyCheckClick(object? sender, EventArgs e)
    {
        await CheckCompanyAsync();
    }

    private void OnAdvancedChanged(object? sender, EventArgs e)
    {
        UpdateAdvanced();
    }

    private async void OnSaveClick(object? sender, EventArgs e)
    {
        if (_lookupCts is not null) return;                  // 확인 중에는 저장하지 않는다
        // An empty address passes; only a non-empty one must parse. While locked, CurrentAddress
        // returns the stored relay address, so a hidden address is checked without being shown.
        var address = CurrentAddress;
        if (address.Length > 0 && !ClientSettings.TryParseAddress(address, out _, out _))
        {
            Error(_useRelay.Checked
                ? "중계 서버 주소를 확인해 주세요. (예: myhost.synology.me 또는 myhost.synology.me:7700)"
                : "관리자 주소를 확인해 주세요. (예: 192.168.0.10 또는 192.168.0.10:7700)");
            return;
        }
        // The lookup may await network I/O and a dialog; if it fails, or the form closed in the
        // meantime, saving stops.
        if (_companyMode && (!await PrepareCompanyAsync() || IsDisposed)) return;
        // The code is checked only in relay mode and only when non-empty, so a blank code can be
        // saved.
        if (_useRelay.Checked && _securityCode.Text.Trim().Length > 0)
        {
            var formatError = AuthCrypto.SecurityCodeFormatError(_securityCode.Text);
            if (formatError is not null)
            {
                if (_companyMode) _advanced.Checked = true;   // 채워 둘 코드도 확인할 수 있게
                Error(formatError);
                _securityCode.Focus();
                return;
            }
        }
        Store();
        DialogResult = DialogResult.OK;
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
        // Cancelling ends an awaited registration or lookup; their finally blocks check IsDisposed
        // before touching controls.
        _registerCts?.Cancel();
        _lookupCts?.Cancel();
        Close();
    }

    /// <summary>
    /// The timer runs every 1000 ms so the registration and online state stay current. During a
    /// registration the status line shows progress and must not be overwritten, and an error,
    /// warning or note stays until the registration or online state changes.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e) => UpdateFixed(keepStatus: _registerCts is not null
        || _fixedState == (_host!.Registration is not null, _host.FixedOnline));

    // ---- 고정 등록 ------------------------------------------------------------

    private void OnAutoStartChanged(object? sender, EventArgs e)
    {
        // Returns when there is no registration or when the box already matches the host, which
        // also stops the nested CheckedChanged raised when the box is reset below.
        if (_host?.Registration is null || _autoStart.Checked == _host.AutoStartEnabled) return;
        var error = _host.SetAutoStart(_autoStart.Checked);
        _autoStart.Checked = _host.AutoStartEnabled;         // on success or failure alike
        UpdateElevation();                                   // 실제 등록된 모드가 바뀌었을 수 있다
        if (error is not null) Error(error);
        else if (_autoStart.Checked) NoteElevatedTask();     // 관리자로 등록했으면 언제 적용되는지 안내
    }

    // 관리자 권한 예약 작업으로 등록·업그레이드한 뒤, 아직 관리자 권한으로 실행 중이 아니면
    // 언제부터 관리자 권한으로 실행되는지 상담원에게 알려 준다.
    private void NoteElevatedTask()
    {
        // The note is needed only when the task is elevated and the current process is not;
        // otherwise the status line is left unchanged.
        if (_host!.AutoStartMode == AutoStartMode.Elevated && !_host.RunningElevated)
        {
            SetFixedStatus(
                "관리자 권한 자동 실행으로 등록했습니다. 이 창을 닫으면 프로그램이 관리자 권한으로 다시 시작합니다. (상담원과 연결 중이면 다음에 Windows를 켤 때부터)",
                color: Color.SeaGreen);
        }
    }

    /// <summary>
    /// The button's meaning comes from UpdateElevation: with a registration it upgrades auto-start
    /// to elevated, and without one it removes the leftover elevated task.
    /// </summary>
    private void OnElevateClick(object? sender, EventArgs e)
    {
        if (_host is null) return;
        var error = _host.Registration is not null
            ? _host.UpgradeAutoStart()                       // 등록됨 — 자동 실행만 관리자로
            : _host.SetAutoStart(false);                     // 작업만 남아 있음 — 지우기
        _autoStart.Checked = _host.AutoStartEnabled;
        UpdateElevation();
        if (error is not null) Error(error);
        else if (_host.Registration is not null) NoteElevatedTask();
    }

    private async void OnFixedRegisterClick(object? sender, EventArgs e)
    {
        // Checks run in order and each writes its reason to the fixed status line: not connected,
        // name, relay mode, relay address, non-empty code and key, then the exact formats.
        if (_host!.IsConnected)
        {
            SetFixedStatus("연결을 끊은 뒤 등록해 주세요.", true);
            return;
        }
        var name = _fixedName.Text.Trim();
        if (name.Length == 0)
        {
            SetFixedStatus("PC 이름을 넣어 주세요. (상담원 목록에 보이는 이름, 예: 강남점 카운터)", true);
            return;
        }
        if (!_useRelay.Checked)
        {
            SetFixedStatus("고정 등록은 중계 서버로만 됩니다. 위에서 [중계 서버로 연결]을 켜 주세요.", true);
            return;
        }
        // EffectiveRelay falls back to the built-in relay when the address is empty, so an empty
        // box still parses if Program.Relays has a current entry.
        if (!ClientSettings.TryParseAddress(EffectiveRelay(CurrentAddress), out var host, out var port))
        {
            SetFixedStatus("중계 서버 주소를 확인해 주세요.", true);
            return;
        }
        // Empty normalized values get one combined hint before the specific format messages from
        // AuthCrypto.
        if (RelayRendezvous.NormalizeRoomId(_securityCode.Text).Length == 0
            || AuthCrypto.NormalizeAccessKey(_fixedKey.Text).Length == 0)
        {
            SetFixedStatus(_companyMode
                ? "위에서 회사 코드를 [확인]하고(또는 [고급]에서 보안 코드를 넣고) 상담원이 알려준 접속 키 8자리를 넣어 주세요."
                : "상담원이 알려준 보안 코드와 접속 키 8자리를 넣어 주세요.", true);
            return;
        }
        var keyError = AuthCrypto.AccessKeyFormatError(_fixedKey.Text);
        if (keyError is not null) { SetFixedStatus(keyError, true); return; }
        var codeError = AuthCrypto.SecurityCodeFormatError(_securityCode.Text);
        if (codeError is not null) { SetFixedStatus(codeError, true); return; }

        var category = _fixedCategory.Text.Trim();
        var confirm = MessageBox.Show(this,
            $"이 PC를 \"{name}\"(으)로 고정 등록할까요?" +
            (category.Length > 0 ? $" (분류: {category})" : "") + "\n\n" +
            "• 이 프로그램이 켜져 있는 동안 회사 상담원이 접속 키 없이 바로 연결할 수 있습니다.\n" +
            "• 연결되면 알림이 뜨고 오른쪽 아래에 TELBENEX 아이콘(빨간 점)이 생기며, 아이콘 오른쪽 클릭 [연결 끊기]로 언제든 끊을 수 있습니다.\n" +
            "• Windows를 켤 때 자동으로 실행되어 작업 표시줄 오른쪽 아이콘으로 대기합니다.\n" +
            "• 원하지 않으면 언제든 [설정] → [등록 해제]를 누르세요.",
            "고정 등록", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        // Setting this first makes UpdateFixed keep the register button disabled and the timer
        // keep the progress text.
        _registerCts = new CancellationTokenSource();
        _fixedRegister.Enabled = false;
        SetFixedStatus("등록하는 중...");
        try
        {
            // The local host and port come from the parsed relay address; _host is the fixed-host
            // object doing the registration.
            var warning = await _host.RegisterAsync(host, port, _securityCode.Text.Trim(),
                _fixedKey.Text, name, category, _registerCts.Token);
            _fixedKey.Clear();                               // 등록이 끝나면 입력 키는 쓰지 않는다
            Store();                                         // 주소·보안 코드를 저장
            _relayUnlocked = false;
            ShowAddress();                                   // 잠근 주소를 다시 숨김
            _autoStart.Checked = _host.AutoStartEnabled;
            UpdateFixed();
            if (warning is not null && !IsDisposed) SetFixedStatus(warning, true);
            else if (!IsDisposed) NoteElevatedTask();        // 관리자 등록이면 언제 적용되는지 설명
        }
        catch (Exception ex)
        {
            // DescribeError turns the exception into a reason the user can read.
            if (!IsDisposed) SetFixedStatus("등록하지 못했습니다: " + DescribeError(ex), true);
        }
        finally
        {
            // Cleared before UpdateFixed runs so the register button can be enabled again if the
            // PC is still unregistered.
            _registerCts.Dispose();
            _registerCts = null;
            // 닫힌 창에는 아무것도 하지 않는다
            if (!IsDisposed) UpdateFixed(keepStatus: true);
        }
    }

    private void OnFixedRemoveClick(object? sender, EventArgs e)
    {
        if (_host!.Registration is null) return;
        // Declining the SettingsPin prompt leaves the registration untouched.
        if (!SettingsPin.AskUnregister(this)) return;
        var warning = _host.Unregister();
        _autoStart.Checked = false;                          // 등록을 지우면 자동 실행 표시도 끈다
        // keepStatus stops UpdateFixed from writing its own text over the message set right after.
        UpdateFixed(keepStatus: true);
        SetFixedStatus("등록을 해제했습니다.");
        if (warning is not null) Error(warning);
    }

    // ---- 표시 상태 ----------------------------------------------------------

    private bool RelayLocked => _shownRelay && !_relayUnlocked && _settings!.RelayAddress.Length > 0;

    /// <summary>
    /// While locked, the text box holds a mask, so the real relay address comes from the buffer.
    /// </summary>
    private string CurrentAddress =>
        RelayLocked ? _relayAddress : _address.Text.Trim();

    // 연결·등록 시도 즉시 쓰는 주소 — 필드가 비어 있으면 프로그램에 내장된 기본값을 쓴다
    private static string EffectiveRelay(string typed) => typed.Length > 0 ? typed : Program.Relays?.Current ?? "";

    /// <summary>
    /// Loads the address for _shownRelay into the box, masked and read-only when locked. The edit
    /// button appears only in relay mode with a saved relay address and is enabled only while
    /// locked.
    /// </summary>
    private void ShowAddress()
    {
        var locked = RelayLocked;
        _address.ReadOnly = locked;
        _address.Text = locked ? "●●●●●●●● (설정됨)" : _shownRelay ? _relayAddress : _directAddress;
        // 프로그램에 내장된 기본 중계 서버가 있으면 필드가 비어 있어도 그대로 쓴다 — 안내 문구로 알려 준다
        _address.PlaceholderText = _shownRelay && !locked && _relayAddress.Length == 0 && (Program.Relays?.HasAny ?? false)
            ? "기본 서버를 씁니다 (비워 두세요)" : "";
        // Uses the saved relay address, not the buffer, so a newly typed address does not bring up
        // the edit button.
        _addressEdit.Visible = _shownRelay && _settings!.RelayAddress.Length > 0;
        _addressEdit.Enabled = locked;
    }

    private void KeepTypedAddress()
    {
        // When locked, the box shows the mask, and copying it would overwrite the real address, so
        // the buffers are left alone.
        if (RelayLocked) return;
        if (_shownRelay) _relayAddress = _address.Text.Trim();
        else _directAddress = _address.Text.Trim();
    }

    /// <summary>
    /// Writes the dialog state into the settings object and saves it; callers run their validation
    /// first.
    /// </summary>
    private void Store()
    {
        KeepTypedAddress();
        _settings!.UseRelay = _useRelay.Checked;
        _settings.DirectAddress = _directAddress;
        _settings.RelayAddress = _relayAddress;
        var code = _securityCode.Text.Trim();
        // Company data survives only if the company box still normalizes to the pinned code and
        // the security code equals the pinned one; e.g. a code changed in [고급] after pinning
        // clears it.
        if (_companyMode)
        {
            // 회사 코드와 보안 코드가 여기서 확인한 값과 같을 때만 회사 정보를 저장한다
            if (_pinnedCompany.Length > 0 &&
                CompanyCodes.NormalizeCode(_companyCode.Text) == _pinnedCompany && SameCode(code, _pinnedCode))
            {
                _settings.CompanyCode = _pinnedCompany;
                _settings.CompanyName = _pinnedName;
                _settings.CompanyCheckedUtc = _checkedUtc;
            }
            else
            {
                _settings.ClearCompany();                    // 다르면 회사 정보를 잊는다
            }
        }
        _settings.SecurityCode = code;
        // ProtectFailed is read after Save, so the warning reflects this save.
        _settings.Save();
        if (_settings.ProtectFailed)
        {
            Error("중계 서버 주소를 안전하게 저장하지 못했습니다.\n이번 실행 동안만 쓰고, 다음 실행 때 다시 넣어야 합니다.");
        }
    }

    private void UpdateRelayFields()
    {
        lblAddr.Text = _useRelay.Checked ? "중계 서버 주소" : "관리자 주소";
        // Matches OnSaveClick, which checks the security code only in relay mode.
        _securityCode.Enabled = _useRelay.Checked;
    }

    /// <summary>
    /// Refreshes the fixed-registration controls from the host: inputs lock once registered and
    /// show the stored name and category. It records _fixedState for the timer's change test, and
    /// with keepStatus the status line is not rewritten.
    /// </summary>
    private void UpdateFixed(bool keepStatus = false)
    {
        var registration = _host!.Registration;
        var isRegistered = registration is not null;
        _fixedName.Enabled = !isRegistered;
        _fixedCategory.Enabled = !isRegistered;
        _fixedKey.Enabled = !isRegistered;
        _fixedRegister.Enabled = !isRegistered && _registerCts is null;
        _fixedRemove.Enabled = isRegistered;
        _autoStart.Enabled = isRegistered;
        UpdateElevation();
        // Assigns only on a difference, so unchanged text is not rewritten every second.
        if (isRegistered && _fixedName.Text != registration!.Name) _fixedName.Text = registration.Name;
        if (isRegistered && _fixedCategory.Text != registration!.Category) _fixedCategory.Text = registration.Category;
        _fixedState = (isRegistered, _host.FixedOnline);
        if (keepStatus) return;
        if (!isRegistered)
        {
            SetFixedStatus((_companyMode ? "등록 안 됨 — 위에서 중계 서버 주소·회사 코드를 넣고, PC 이름과 상담원이 알려준 접속 키를 넣은 뒤 [고정 등록]"
                                         : "등록 안 됨 — 위에서 중계 서버 주소·보안 코드를 넣고, PC 이름과 상담원이 알려준 접속 키를 넣은 뒤 [고정 등록]"));
        }
        else if (_host.FixedOnline)
        {
            SetFixedStatus($"● 고정 등록됨 — 상담원 목록에 \"{registration!.Name}\"(으)로 보입니다. 이 프로그램이 켜져 있으면 바로 연결됩니다.",
                color: Color.SeaGreen);
        }
        else
        {
            SetFixedStatus("고정 등록됨 — 중계 서버에 연결하는 중... (인터넷 연결을 확인해 주세요)");
        }
    }

    // ---- 회사 코드 ---------------------------------------------------------

    // 저장 직전, 회사 코드 모드일 때만: 회사 코드 칸이 비어 있지 않으면 확인한다.
    private async Task<bool> PrepareCompanyAsync()
    {
        var typed = _companyCode.Text.Trim();
        // 이미 확인해 둔 연결의 보안 코드가 [고급]에서 바뀌었으면, 예전에 확인한 회사 코드는 떼어 낸다
        // (저장되지 않도록).
        if (_pinnedCompany.Length > 0 && !SameCode(_securityCode.Text, _pinnedCode))
        {
            // Clearing the box makes Store drop the company data, because it no longer matches the
            // pin; saving continues with the advanced code.
            _companyCode.Clear();
            return true;
        }
        // An empty company box needs no lookup; the caller still checks the security code format.
        if (typed.Length == 0) return true;
        // 바로 전에 확인한 코드와 같으면 다시 묻지 않는다
        if (_lookedUp && CompanyCodes.NormalizeCode(typed) == _pinnedCompany) return true;
        return await CheckCompanyAsync();
    }

    // 회사 코드를 조회해 보안 코드를 채운다 — [확인] 버튼과 [저장]에서 함께 쓴다.
    private async Task<bool> CheckCompanyAsync()
    {
        // A lookup already in progress makes this return false, so callers treat the code as not
        // confirmed.
        if (_lookupCts is not null) return false;
        KeepTypedAddress();                                 // 확인 중에도 입력한 주소가 남도록
        var code = CompanyCodes.NormalizeCode(_companyCode.Text);
        if (code is null)
        {
            SetCompanyStatus("회사 코드는 영문 4자리입니다 (예: ABCD). 상담원에게 다시 확인해 주세요.", true);
            _companyCode.Focus();
            return false;
        }
        // True when the typed code matches a pin whose security code is well formed.
        var sameAsPinned = code == _pinnedCompany &&
                           AuthCrypto.SecurityCodeFormatError(_pinnedCode) == null;
        // Lookups always use the relay buffer, or the built-in relay when it is empty, even when
        // the relay box is unchecked.
        if (!ClientSettings.TryParseAddress(EffectiveRelay(_relayAddress), out var host, out var port))
        {
            // 같은 회사 코드에 저장해 둔 보안 코드가 있으면, 주소가 없는 상태로 저장해도 된다(지난번 값 유지).
            if (sameAsPinned && SameCode(_securityCode.Text, _pinnedCode))
            {
                SetCompanyStatus(CompanyCodeLookup.Describe(_pinnedName, _pinnedCode) +
                                 " — 중계 서버 주소가 없어 다시 확인하지 못했습니다.");
                return true;
            }
            SetCompanyStatus("회사 코드를 확인하려면 중계 서버 주소가 필요합니다. 위에서 [중계 서버로 연결]을 켜고 상담원이 알려준 중계 서버 주소를 넣어 주세요.", true);
            return false;
        }
        _lookupCts = new CancellationTokenSource();
        // Both buttons stay disabled until the finally block, so no save can start mid-lookup.
        _companyCheck.Enabled = _save.Enabled = false;
        SetCompanyStatus("회사 코드를 확인하는 중...");
        try
        {
            // A higher credential marker in the outcome is recorded and saved at once, before the
            // result is acted on.
            var outcome = await CompanyCodeLookup.LookupAsync(host, port, code,
                _settings!.RelayCredentialIssued, _lookupCts.Token);
            // The form may close during the await; a closed form gets no status text or dialog.
            if (IsDisposed) return false;
            if (outcome.CredentialIssued > _settings.RelayCredentialIssued)
            {
                _settings.NoteRelayCredential(outcome.CredentialIssued);
                _settings.Save();
            }
            // Decide compares the outcome with the current pin and code; any action not listed
            // shows the message and returns false.
            switch (CompanyCodeLookup.Decide(outcome, _pinnedCompany, _securityCode.Text))
            {
                case CompanyLookupAction.Pin:
                    Pin(outcome.Company!);
                    return true;
                case CompanyLookupAction.AskChange:                 // 회사 코드는 같은데 보안 코드가 바뀌었다
                    // The current code is grouped by FormatCode for comparison; only OK accepts
                    // the new code.
                    using (var dialog = new CompanyCodeChangedDialog(outcome.Company!.CompanyName,
                               FormatCode(_securityCode.Text), outcome.Company.SecurityCode))
                    {
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            Pin(outcome.Company);
                            return true;
                        }
                    }
                    SetCompanyStatus("바뀐 보안 코드를 받아들이지 않았습니다. 저장된 보안 코드를 그대로 씁니다. 상담원에게 전화로 확인해 주세요.", true);
                    return false;
                case CompanyLookupAction.KeepPinned:                // 같은 코드를 다시 확인했다
                    // Returns true without changing the pin, so a save keeps the stored code.
                    _lookedUp = true;
                    SetCompanyStatus(outcome.Message + " — 저장된 보안 코드를 그대로 씁니다.", true);
                    return true;
                default:
                    SetCompanyStatus(outcome.Message, true);
                    return false;
            }
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            _lookupCts.Dispose();
            _lookupCts = null;
            // 닫힌 창에는 아무것도 하지 않는다
            if (!IsDisposed) _companyCheck.Enabled = _save.Enabled = true;
        }
    }

    // 상담원이 주는 회사 코드(짧은 코드)로 저장할 보안 코드를 정한다.
    private void Pin(CompanyLookupResult company)
    {
        // Records the confirmed company for Store and writes its code into the security field; the
        // check time is taken from the local clock in UTC.
        _pinnedCompany = company.CompanyCode;
        _pinnedName = company.CompanyName;
        _pinnedCode = company.SecurityCode;
        _checkedUtc = DateTime.UtcNow;
        _lookedUp = true;
        _companyCode.Text = company.CompanyCode;
        _securityCode.Text = company.SecurityCode;          // 저장할 때 이 값이 설정에 들어간다
        SetCompanyStatus(CompanyCodeLookup.Describe(company.CompanyName, company.SecurityCode),
            color: Color.SeaGreen);
    }

    /// <summary>
    /// Compares after NormalizeSecurityCode, so differences that normalization removes do not
    /// count.
    /// </summary>
    private static bool SameCode(string a, string b) =>
        AuthCrypto.NormalizeSecurityCode(a) == AuthCrypto.NormalizeSecurityCode(b);

    // 보안 코드를 읽기 쉽게 묶는다 (확인 창 표시용)
    private static string FormatCode(string code)
    {
        // Example: a 24-character normalized code becomes six groups of four joined by hyphens;
        // any other length shows the trimmed input unchanged.
        var n = AuthCrypto.NormalizeSecurityCode(code);
        return n.Length != 24
            ? code.Trim()
            : string.Join('-', Enumerable.Range(0, n.Length / 4).Select(i => n.Substring(i * 4, 4)));
    }

    private void UpdateAdvanced()
    {
        // Outside company mode the code field keeps its designer state and stays visible.
        if (!_companyMode) return;
        lblCode.Visible = _securityCode.Visible = _advanced.Checked;
        FitHeight();
    }

    private void FitHeight()
    {
        // Layout is forced first so wrapped status labels report their new height; the form grows
        // to fit but never drops below _baseHeight.
        grid.PerformLayout();                                // 상태 문구 등이 바뀌면 줄 수도 변한다
        // e.g. a preferred grid height of 500 plus padding of 16 at top and bottom gives 532, so a
        // base of 496 becomes 532.
        var needed = grid.GetPreferredSize(new Size(grid.ClientSize.Width, 0)).Height + Padding.Vertical;
        ClientSize = new Size(ClientSize.Width, Math.Max(_baseHeight, needed));
    }

    private void SetCompanyStatus(string text, bool error = false, Color? color = null)
    {
        _companyStatus.Text = text;
        // An error always uses Firebrick and overrides any color passed in.
        _companyStatus.ForeColor = error ? Color.Firebrick : (color ?? SystemColors.GrayText);
        // Only company mode refits, since the company status label is hidden otherwise.
        if (_companyMode) FitHeight();
    }

    private void SetFixedStatus(string text, bool error = false, Color? color = null)
    {
        _fixedStatus.Text = text;
        _fixedStatus.ForeColor = error ? Color.Firebrick : (color ?? SystemColors.GrayText);
    }

    /// <summary>
    /// Picks one of four states from registration and auto-start mode; only the normal-mode and
    /// leftover-elevated cases show the action button, and OnElevateClick branches on registration
    /// to match.
    /// </summary>
    private void UpdateElevation()
    {
        var registered = _host!.Registration is not null;
        var mode = _host.AutoStartMode;
        var now = _host.RunningElevated ? "지금: 관리자 권한" : "지금: 일반 권한";
        string status;
        string? action = null;
        if (registered && mode == AutoStartMode.Elevated)
        {
            status = "자동 실행: 관리자 권한 · " + now + (_host.RunningElevated ? "" : " (다시 시작하면 적용)");
        }
        else if (registered && mode == AutoStartMode.Normal)
        {
            status = "자동 실행: 일반 권한 — 작업 관리자 같은 관리자 권한 창은 상담원이 조작할 수 없습니다";
            action = "관리자 권한으로 바꾸기";
        }
        else if (!registered && mode == AutoStartMode.Elevated)
        {
            // 고정 등록은 없는데 관리자 권한 예약 작업만 남아 있으면 지우라고 알려 준다
            status = "고정 등록은 해제됐지만 관리자 권한 자동 실행 작업이 남아 있습니다";
            action = "자동 실행 지우기";
        }
        else
        {
            status = (registered ? "자동 실행: 꺼짐 · " : "") + now;
        }
        // Set only on change, since this runs on every tick through UpdateFixed.
        if (_elevationStatus.Text != status) _elevationStatus.Text = status;
        _elevate.Visible = action is not null;
        if (action is not null) _elevate.Text = action;
    }

    private void Error(string message)
    {
        MessageBox.Show(this, message, "설정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The first three types already carry a readable message, the next three get fixed text, and
    /// anything else goes to RelaySecret.Describe; cases are tried top to bottom.
    /// </summary>
    internal static string DescribeError(Exception ex) =>
        ex switch
        {
            AuthFailedException or ProtocolException or InvalidOperationException => ex.Message,
            OperationCanceledException => "관리자 PC가 응답하지 않습니다.",
            SocketException => "중계 서버에 연결할 수 없습니다. 주소와 인터넷 연결을 확인해 주세요.",
            IOException or AuthenticationException => "관리자 PC와 안전한 연결을 만들지 못했습니다.",
            _ => RelaySecret.Describe(ex),
        };

    /// <summary>
    /// Stops the timer first so no tick reads the host after closing, then cancels any running
    /// registration or lookup.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Stop();
        _registerCts?.Cancel();
        _lookupCts?.Cancel();
        base.OnFormClosed(e);
    }
}
