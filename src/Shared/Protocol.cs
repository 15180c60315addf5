/*
 * Holds constants both sides of the helper connection share: the current and oldest accepted
 * protocol versions, the version that introduced each feature, timing limits, secret sizes and
 * size caps. MaxPayloadLength gives the largest body allowed for each listed message type. It
 * returns 0 for bodyless messages and -1 for any type it does not list.
 */
using System;
using System.Diagnostics;

namespace ObvaRio.Shared;

/// <summary>
/// PC 도우미 protocol v9.
/// 프로토콜을 바꾸면 <see cref="Version"/>을 올린다.
/// v8: 모니터 선택과 화면 펜. v9: Secure Attention Sequence.
/// </summary>
public static class Protocol
{
    public const int Version = 9;
    public const int MinVersion = 5;

    /// <summary>
    /// Steps down one version without going below MinVersion: 9 gives 8, while 5 stays 5.
    /// </summary>
    public static int PreviousVersion(int version) => Math.Max(MinVersion, version - 1);

    /// <summary>
    /// Feature thresholds between MinVersion and Version; monitor selection and drawing share
    /// version 8.
    /// </summary>
    public const int RestartVersion = 6;
    public const int AgentInfoVersion = 7;
    public const int MonitorVersion = 8;
    public const int DrawVersion = 8;
    public const int SecureAttentionVersion = 9;

    public const int MaxFixedSessions = 4;
    public const int DefaultPort = 7700;

    public static readonly TimeSpan ControlActivityShowTime = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan ControlActivityInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Static initializers run in declaration order, so this field must stay above the timeouts
    /// that read it. It is sampled once at class initialization, so attaching a debugger later
    /// changes nothing.
    /// </summary>
    private static readonly bool Debugging = Debugger.IsAttached;

    /// <summary>
    /// Under a debugger the handshake and idle limits grow from 15 and 30 seconds to 10 minutes,
    /// while PingInterval and the grace periods stay the same.
    /// </summary>
    public static readonly TimeSpan HandshakeTimeout = Debugging ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(15);
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan IdleTimeout = Debugging ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ResumeGrace = TimeSpan.FromMinutes(2);

    /// <summary>정상 재시작 후 도우미가 다시 나타날 때까지 기다리는 시간.</summary>
    public static readonly TimeSpan RestartGrace = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Sizes are in bytes and set the Challenge, Auth and AuthResult body limits; for example,
    /// AuthResult allows 1 + 32 = 33.
    /// </summary>
    public const int NonceSize = 32;
    public const int ProofSize = 32;
    public const int ResumeSecretSize = 32;
    public const int ResumeIdSize = 16;

    public const int MaxNameLength = 64;
    /// <summary>
    /// A Frame body may be 8 bytes plus this amount, which comes to 8,388,616 bytes.
    /// </summary>
    public const int MaxFrameBytes = 8 * 1024 * 1024;
    public const int MaxImageSide = 16_384;
    /// <summary>
    /// BrowseRequest and PullRequest bodies allow 2 + 8192 bytes, matching this limit, and
    /// FileOffer allows 8 + 2 + MaxNameBytes = 1034.
    /// </summary>
    public const int MaxPathBytes = 8192;
    public const int MaxNameBytes = 1024;
    public const int MaxBrowseEntries = 4000;
    /// <summary>
    /// BrowseResponse bodies are capped at this 6 MiB value directly.
    /// </summary>
    public const int MaxBrowsePayload = 6 * 1024 * 1024;

    public const int MinFps = 1;
    public const int MaxFps = 30;
    public const int MinQuality = 10;
    public const int MaxQuality = 95;

    /// <summary>메시지 본문 최대 길이. 모르는 종류는 -1.</summary>
    public static int MaxPayloadLength(MessageType type) => type switch
    {
        MessageType.Hello => 32 + 2 + 520 + 32,
        MessageType.Challenge => NonceSize,
        MessageType.Auth => ProofSize,
        MessageType.AuthResult => 1 + ResumeSecretSize,
        MessageType.ResumeGrant => 32,
        MessageType.DeviceAuth => 32 + 32 + 2 + 320,
        MessageType.DeviceRegister => 32 + 2 + 320 + 2 + 64,
        MessageType.DeviceRegistered => 32 + 16 + 32,
        MessageType.StartStream => 1 + 1,
        MessageType.Frame => 8 + MaxFrameBytes,
        MessageType.ControlState => 1,
        MessageType.ControlActivity or MessageType.AgentInfo => 163,
        MessageType.MonitorList => 82,
        MessageType.SelectMonitor => 1,
        MessageType.DrawStroke => 1028,
        MessageType.MouseMove => 4,
        MessageType.MouseButton => 1 + 1 + 4,
        MessageType.MouseWheel => 1 + 2,
        MessageType.Key => 4,
        MessageType.FileOffer => 8 + 2 + MaxNameBytes,
        MessageType.FileAccept or MessageType.FileResult or MessageType.FileCancel => 4 + 1,
        MessageType.FileChunk => 4 + 65_536,
        MessageType.FileEnd => 4 + 32,
        MessageType.BrowseRequest or MessageType.PullRequest => 2 + 8192,
        MessageType.BrowseResponse => MaxBrowsePayload,
        MessageType.RestartNotice => 1,
        MessageType.DeviceRemove or MessageType.StopStream or MessageType.DrawClear
            or MessageType.SecureAttention
            or MessageType.Ping or MessageType.Bye
            or MessageType.RestartRequest
            => 0,
        _ => -1,
    };

}
