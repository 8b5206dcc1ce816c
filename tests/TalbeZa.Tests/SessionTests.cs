/*
 * Tests AuthHeaderHandler and AppSession together without a network. A fake handler records every
 * request and answers through a delegate that gets the request and its 1-based count, and Client
 * places the real AuthHeaderHandler in front of it. The tests cover when the bearer header is
 * sent, signing out on 401, retrying only GET after a network error, and expiry measured against
 * the server's clock.
 */
using System.Net;
using TalbeZa.Services;
using TalbeZa.Shared.Models;

namespace TalbeZa.Tests;

/// <summary>The session rules that every request rests on: AuthHeaderHandler and AppSession.</summary>
public class SessionTests
{
    private sealed class Server(Func<HttpRequestMessage, int, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // Count is read after the add, so the first call sees 1.
            return Task.FromResult(answer(request, Requests.Count));
        }
    }

    /// <summary>
    /// The server's time is passed along with the expiry, so AppSession can measure the offset
    /// between the two clocks.
    /// </summary>
    private static AuthResponse Auth(TimeSpan left, DateTime serverTime) =>
        new(Guid.NewGuid(), "Kovács Anna", "anna@example.hu", "token-1", serverTime + left, serverTime);

    private static HttpClient Client(AppSession session, Server server) =>
        new(new AuthHeaderHandler(session) { InnerHandler = server }) { BaseAddress = new Uri("http://api.test/") };

    [Fact]
    public async Task A401OnARequestWithATokenSignsOutButNotWithout()
    {
        var session = new AppSession();
        var server = new Server((_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var changes = 0;
        session.Changed += () => changes++;

        await Client(session, server).GetAsync("api/account/profile");
        // Without a token no header is sent, and a 401 then leaves the session untouched.
        Assert.Null(server.Requests[0].Headers.Authorization);
        Assert.Equal(0, changes);

        session.SignIn(Auth(TimeSpan.FromMinutes(30), DateTime.UtcNow));
        await Client(session, server).GetAsync("api/account/profile");
        Assert.Equal("Bearer token-1", server.Requests[1].Headers.Authorization!.ToString());
        Assert.False(session.IsSignedIn);
        // Two change events are expected: one from SignIn and one from the sign-out caused by the
        // 401.
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task OnlyAGetIsRetriedAfterANetworkError()
    {
        // The first attempt throws and the second returns OK, so two recorded requests prove
        // exactly one retry.
        var server = new Server((_, n) => n == 1 ? throw new HttpRequestException("le") : new HttpResponseMessage(HttpStatusCode.OK));
        var response = await Client(new AppSession(), server).GetAsync("api/companies");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(2, server.Requests.Count);

        var post = new Server((_, _) => throw new HttpRequestException("le"));
        // The POST is not repeated, and the network error reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => Client(new AppSession(), post).PostAsync("api/auth/challenge", null));
        Assert.Single(post.Requests);
    }

    [Fact]
    public async Task SessionEndsAtTheServersExpiryWhateverTheLocalClock()
    {
        var session = new AppSession();
        // The server's clock is two hours behind: 30 minutes left there are 30 minutes here.
        session.SignIn(Auth(TimeSpan.FromMinutes(30), DateTime.UtcNow.AddHours(-2)));
        Assert.True(session.IsSignedIn);
        Assert.Equal("token-1", session.Token);

        // Here the server is two hours ahead and its expiry already passed a second ago, so the
        // session counts as expired even though that time is still ahead of the local clock.
        session.SignIn(Auth(TimeSpan.FromSeconds(-1), DateTime.UtcNow.AddHours(2)));
        Assert.False(session.IsSignedIn);
        Assert.Null(session.Token);

        // A moment after the server's time: the session signs itself out and says so.
        var timed = new AppSession();
        var signedOut = new TaskCompletionSource();
        timed.SignIn(Auth(TimeSpan.FromMilliseconds(200), DateTime.UtcNow.AddHours(-2)));
        // Subscribed after SignIn, so only the later timed sign-out completes the task.
        timed.Changed += () => signedOut.TrySetResult();
        // The ten-second cap makes a missing timer fail the test instead of hanging it.
        await signedOut.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(timed.FullName);
    }
}
