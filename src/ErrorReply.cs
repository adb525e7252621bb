namespace DocRelay.Client;

public class AuthRequest
{
    /// <summary>
    /// Serialized as its numeric value, so reordering members changes what the server receives.
    /// Token is zero and is the default.
    /// </summary>
    public enum RequestType
    {
        Token,
        Refresh,
    }

    /// <summary>
    /// Enum to distinguish what type of login request this is
    /// </summary>
    public RequestType Type { get; set; }

    /// <summary>
    /// Only the fields relevant to Type are filled. The others are sent as null, not omitted.
    /// </summary>
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? Company { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}

/// <summary>
/// The required keyword is not enforced by Newtonsoft.Json, so fields missing from the reply
/// deserialize as null.
/// </summary>
public class AuthResponse()
{
    /// <summary>
    /// New access token
    /// </summary>
    public required string AccessToken { get; set; }

    /// <summary>
    /// New refresh token
    /// </summary>
    public required string RefreshToken { get; set; }

    /// <summary>
    /// Entry point for subsequent communications
    /// </summary>
    public required string APIUri { get; set; }
}

/// <summary>
/// AuthHelper treats any non-null deserialization of an error body as this reply, even when its
/// fields are missing.
/// </summary>
public class ErrorResponse()
{
    /// <summary>
    /// Error code for easy identificaion of errors
    /// </summary>
    public required string Error { get; set; }

    /// <summary>
    /// Friendly error message
    /// </summary>
    public required string Message { get; set; }

    /// <summary>
    /// Additional information, to be used for logging, for temporary errors such as HubExceptions, or for severe errors to be shared with support
    /// For authentication errors this should contain a user friendly message
    /// </summary>
    public string? Info { get; set; }
}
