namespace ObvaRio.Shared;

public sealed partial class RelayDirectory
{
    /// <summary>
    /// 받은 목록을 이 디렉터리의 운영사 키로 검증하고, 지금 가진 것보다 일련번호가 크면 바꿔 저장한다.
    /// 바뀌었으면 true.
    /// </summary>
    public bool AcceptList(ServerList list)
    {
        // The list is verified here from its envelope, whatever its fields say, so only lists
        // signed with this directory's key are learned.
        if (_operatorKey.Length == 0 || ServerList.Verify(list.Envelope, _operatorKey) is not { } verified)
            return false;
        lock (_lock)
        {
            if (_list != null && verified.Serial <= _list.Serial)
                return false;
            _list = verified;
        }

        try
        {
            _saveList(verified.ToJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The list stays in use for this run even when it cannot be saved.
        }
        return true;
    }
}
