/*
 * Request and reply shapes for client registration and a health check reply.
 */
namespace DocRelay.Client;

public class RegistrationRequest
{
    public required string ClientVersion { get; set; }
}

public class RegistrationResponse
{
    public bool Success { get; set; } = default!;
}

public class HealthCheckRepsonse
{
    public bool Healthy { get; set; }
}
