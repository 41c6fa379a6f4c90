/// <summary>
/// Result of one HTTP request: status, body, parsed JSON and failure details.
/// </summary>
class HttpRes
{
    public int Code;
    public string Text;
    public object Json;
    public string Error;
    public bool NetFail;
    public int RetryAfter;
    public bool Unsent;
}
