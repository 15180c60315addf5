using System;

namespace ObvaRio.Shared;

/// <summary>원격 장치의 잘못된 protocol 입력.</summary>
public sealed class ProtocolException : Exception
{
    /// <summary>
    /// The message is shown as given. The ones raised in this file are fixed Korean texts and carry
    /// no remote data.
    /// </summary>
    public ProtocolException(string message) : base(message)
    {
    }
}
