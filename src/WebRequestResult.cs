/// <summary>
/// Outcome of a single HTTP request made through an IWebRequester.
/// </summary>
public class WebRequestResult
{
    public bool IsSuccess;
    public long StatusCode;
    public string Body;
    public string Error;
    /// <summary>
    /// Distinguishes a transport failure from an HTTP error status; CallFunction retries transport
    /// failures.
    /// </summary>
    public bool IsConnectionError;
}
