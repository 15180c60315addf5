namespace ObvaRio.Shared;

/// <summary>A license ticket: the relay-signed binding of an account user and
/// its exact device key, stored verbatim and reproducible byte-for-byte.
/// Immutable: the envelope bytes are the proof.</summary>
public sealed partial record LicenseTicket(
    long CompanyId,
    string CompanyCode,
    string CompanyName,
    long CounselorId,
    string LoginId,
    string CounselorName,
    int AgentNumber,
    string CertHash,
    string LoginNo,
    byte[] DevicePublicKey,
    long Issued,
    long Expires,
    long CompanyExpires,
    SignedEnvelope Envelope)
{
    /// <summary>Ticket lifetime: 24 h.</summary>
    public const int ValidSeconds = 24 * 3600;

    /// <summary>Grace window past Expires during which renew is still
    /// possible.</summary>
    public const int RenewGraceSeconds = 7 * 24 * 3600;

    /// <summary>Lifetime of the must-change ticket flag, in seconds.</summary>
    public const int MustChangeValidSeconds = 600;

    /// <summary>
    /// Set through init only; Verify does not read it from the body.
    /// </summary>
    public bool MustChange { get; init; }

    /// <summary>Verifies a ticket envelope: the relay signature over the exact
    /// body bytes, then the parsed body and, unless allowed, its expiry.</summary>
    public static LicenseTicket Verify(SignedEnvelope envelope, byte[] relayPublicKey, long now, bool allowExpired = false)
    {
        // The relay key, not the operator key, signs tickets, under its own label so no other
        // signed packet can be replayed as a ticket.
        if (!AccountSigning.Verify(relayPublicKey, AccountSigning.LabelTicket,
                envelope.Signature, envelope.Body))
            return null;

        var ticket = Parse(envelope);
        // Expiry is inclusive: now equal to Expires still passes. allowExpired lets renew accept
        // old tickets; the grace limit is not checked here.
        if (ticket == null || (!allowExpired && now > ticket.Expires))
            return null;

        return ticket;
    }

    /// <summary>AgentNumber rendered as a two-digit string.</summary>
    public string AgentDigits => AgentNumber.ToString("00");
}
