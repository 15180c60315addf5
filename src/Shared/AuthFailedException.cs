namespace ObvaRio.Shared;

/// <summary>관리자가 AuthResult로 Ok가 아닌 상태를 보냈다. 글은 AuthCrypto.Describe의 것이다.</summary>
public sealed class AuthFailedException(AuthStatus status) : Exception(AuthCrypto.Describe(status))
{
    public AuthStatus Status { get; } = status;
}
