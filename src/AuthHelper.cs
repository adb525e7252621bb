/*
 * Obtains tokens from the server's authentication endpoint, either by company, user name and
 * password or by trading an old access token and refresh token. Both methods post a JSON
 * AuthRequest to api/Auth/Connect and read the body before checking the status, so the same text
 * serves either outcome. A failure becomes an AuthError when the body parses as an ErrorResponse;
 * otherwise the original exception is rethrown.
 */
using System.Text;
using Newtonsoft.Json;

namespace DocRelay.Client;

public static class AuthHelper
{
    /// <summary>
    /// A body that is not an error reply, such as an HTML error page, reads as null, so that the
    /// HTTP error is rethrown.
    /// </summary>
    private static readonly JsonSerializerSettings SkipUnreadableJson = new() { Error = (_, args) => args.ErrorContext.Handled = true };

    /// <summary>
    /// Attempts to connect to the server using username/password
    /// </summary>
    public static async Task<AuthResponse> LoginAsync(Uri serverUri, string company, string username, string password)
    {
        var requestBody = new AuthRequest
        {
            Type = AuthRequest.RequestType.Token,
            Company = company,
            UserName = username,
            Password = password,
        };

        var requestJson = new StringContent(
            JsonConvert.SerializeObject(requestBody),
            Encoding.UTF8,
            "application/json");

        using var httpClient = new HttpClient();
        httpClient.BaseAddress = serverUri;

        // The path is relative, so it resolves against BaseAddress by standard URI rules: a base
        // ending in /app/ keeps app in the path, while one ending in /app without the slash drops
        // that segment.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/Auth/Connect");
        request.Content = requestJson;

        
        var response = await httpClient.SendAsync(request);
        var respBody = await response.Content.ReadAsStringAsync();

        try
        {
            // The catch below also receives any exception thrown while parsing a success body, and
            // applies the same ErrorResponse check to it.
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<AuthResponse>(respBody);
        }
        catch
        {
            // A null result, as for an empty body, falls through to rethrow the original exception
            // unchanged.
            var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(respBody, SkipUnreadableJson);
            if (errorResponse != null)
            {
                throw new AuthError(errorResponse);
            }
            throw;
        }

    }

    /// <summary>
    /// Same request flow as LoginAsync, but the request carries the previous token pair instead of
    /// credentials.
    /// </summary>
    public static async Task<AuthResponse> RefreshAsync(Uri serverUri, string company, string oldAccessToken, string refreshToken)
    {
        var requestBody = new AuthRequest
        {
            Type = AuthRequest.RequestType.Refresh,
            Company = company,
            AccessToken = oldAccessToken,
            RefreshToken = refreshToken,
        };

        var requestJson = new StringContent(
            JsonConvert.SerializeObject(requestBody),
            Encoding.UTF8,
            "application/json");

        using var httpClient = new HttpClient();
        httpClient.BaseAddress = serverUri;

        using var request = new HttpRequestMessage(HttpMethod.Post, "api/Auth/Connect");
        request.Content = requestJson;

        var response = await httpClient.SendAsync(request);
        var respBody = await response.Content.ReadAsStringAsync();

        try
        {
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<AuthResponse>(respBody);
        }
        catch
        {
            var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(respBody, SkipUnreadableJson);
            if (errorResponse != null)
            {
                throw new AuthError(errorResponse);
            }
            throw;
        }

    }
}

/// <summary>
/// Carries the server's parsed error reply so callers can read its code, message and info.
/// </summary>
public class AuthError(ErrorResponse errorResponse) : Exception
{
    public readonly ErrorResponse ErrorResponse = errorResponse;
}
