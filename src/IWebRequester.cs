/*
 * Posts a JSON body with an auth token and a timeout in seconds.
 */
using System.Threading.Tasks;

public interface IWebRequester
{
    Task<WebRequestResult> PostAsync(string url, string jsonBody, string authToken, int timeoutSeconds);
}
