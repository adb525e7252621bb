using Microsoft.AspNetCore.SignalR.Client;

namespace DocRelay.Client.Tests;

public class ReconnectionPolicyTests
{
    /// <summary>
    /// A null delay ends reconnection. The schedule climbs from a near-immediate first retry to two
    /// hours and gives null at 125.
    /// </summary>
    [Theory]
    [InlineData(0, 0.001)]
    [InlineData(1, 6.0)]
    [InlineData(5, 30.0)]
    [InlineData(7, 60.0)]
    [InlineData(10, 300.0)]
    [InlineData(20, 3600.0)]
    [InlineData(43, 7200.0)]
    [InlineData(125, null)]
    public void ScheduleStepsUpThenRunsOut(long previousRetries, double? seconds)
    {
        Assert.Equal(seconds, Agent.ReconnectionPolicy.NextRetryDelay(previousRetries)?.TotalSeconds);
    }

    /// <summary>
    /// Without a reason, even retry 1 gets no delay.
    /// </summary>
    [Theory]
    [InlineData(1, false, null)]
    [InlineData(1, true, 6.0)]
    [InlineData(125, true, null)]
    public void RetryContextGivesDelayOnlyWithReason(long previousRetries, bool withReason, double? seconds)
    {
        var policy = new Agent.ReconnectionPolicy(new LogFile(), detailedLog: true);
        var context = new RetryContext { PreviousRetryCount = previousRetries, RetryReason = withReason ? new Exception("lost") : null };
        Assert.Equal(seconds, policy.NextRetryDelay(context)?.TotalSeconds);
    }
}

public class CommandArgsHelperTests
{
    /// <summary>
    /// A backslash before a quote is doubled and the quote is escaped. Only trailing backslashes
    /// are doubled, so C:\dir\ becomes C:\dir\\.
    /// </summary>
    [Theory]
    [InlineData("say \"hi\"", "say \\\"hi\\\"")]
    [InlineData("a\\\"b", "a\\\\\\\"b")]
    [InlineData("C:\\dir\\", "C:\\dir\\\\")]
    public void EscapeQuotesKeepsQuotesAndTrailingBackslashesLiteral(string value, string escaped)
    {
        Assert.Equal(escaped, CommandArgsHelper.EscapeQuotes(value));
    }
}

public class AuthHelperTests(Relay relay) : IClassFixture<Relay>
{
    [Fact]
    public async Task RefusedLoginThrowsServerError()
    {
        var error = await Assert.ThrowsAsync<AuthError>(() => AuthHelper.LoginAsync(relay.Http.BaseAddress!, "Acme", "agent", "wrong"));
        Assert.Equal("InvalidCredentials", error.ErrorResponse.Error);
    }

    [Fact]
    public async Task UnknownRefreshTokenThrowsServerError()
    {
        var error = await Assert.ThrowsAsync<AuthError>(() => AuthHelper.RefreshAsync(relay.Http.BaseAddress!, "Acme", "old", "unknown"));
        Assert.Equal("InvalidRefreshToken", error.ErrorResponse.Error);
    }
}
