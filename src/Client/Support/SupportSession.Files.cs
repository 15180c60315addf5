using ObvaRio.Client.Network;
using ObvaRio.Shared;

namespace ObvaRio.Client.Support;

/// <summary>파일: 양쪽 방향의 전송, 폴더 보기, 파일 가져가기.</summary>
internal sealed partial class SupportSession
{
    private FileTransferManager? _files;

    /// <summary>이 세션의 파일 전송. 고객이 파일을 보낼 때도 쓴다.</summary>
    public FileTransferManager Files
    {
        get
        {
            if (_files is not null) return _files;
            var files = new FileTransferManager((type, payload) => SendAsync(type, payload), _host.ReceiveFolder, _host.AcceptFileAsync);
            files.Changed += transfer => _host.TrackTransfer(files, transfer);
            return Interlocked.CompareExchange(ref _files, files, null) ?? files;
        }
    }

    private async Task HandleFileAsync(MessageType type, byte[] payload)
    {
        if (await Files.HandleAsync(type, payload)) return;
        switch (type)
        {
            case MessageType.BrowseRequest:
                var browse = BrowseRequestMessage.Decode(payload);
                await SendAsync(MessageType.BrowseResponse, RemoteBrowser.List(browse.Path).Encode());
                break;
            case MessageType.PullRequest:
                var pull = PullRequestMessage.Decode(payload);
                if (File.Exists(pull.Path))
                    _ = Task.Run(() => Files.SendAsync(pull.Path));
                else
                    await SendAsync(MessageType.BrowseResponse,
                        new BrowseResponseMessage(pull.Path, false, false, "파일이 아닙니다.", []).Encode());
                break;
        }
    }
}
