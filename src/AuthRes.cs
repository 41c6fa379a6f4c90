//  Итог одного вызова входа по почте.
internal class AuthRes
{
    public AuthKind Kind;
    public int Code;
    public string DeviceToken;
    public object Me;
    public string Ticket;
    public string Email;
    public string Text;
    public string ErrCode;
    public int RetryAfter;
    public string Renew;
    public bool NeedConsent;
    public object Raw;
    /// <summary>
    /// Defaults to true; Parse clears it only for a need-verify answer with code 502 or with
    /// sent=false.
    /// </summary>
    public bool CodeSent = true;
}
