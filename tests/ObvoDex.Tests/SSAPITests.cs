/*
 * Calls the service client classes directly against a test listener.
 */
using Xunit;

namespace ObvoDex.Tests;

public class SSAPITests
{
    [Fact]
    public async Task StatusGetFailuresGiveTheFailureShape()
    {
        using var service = new Listener();
        // Points the listener at one canned answer, calls API_Get and returns the error part of
        // the failed reply.
        async Task<SSAPI.Error> Failure((int, string) answer, string? url = null)
        {
            service.Answer = _ => answer;
            var reply = await SSAPI.StatusUpdate.API_Get(new SSAPI.StatusUpdateRequest { status_id = 1 }, url ?? service.Url, "t");
            Assert.False(reply.success);
            return reply.error!;
        }

        Assert.Equal("Status not found", (await Failure((200, "{\"success\":false,\"error\":{\"code\":\"NOTFOUND\",\"message\":\"Status not found\"}}"))).message);
        // A non-success HTTP status gives its status name as the only detail; a success reply with
        // no error part, and one with no status, each give their own fixed detail.
        Assert.Equal("InternalServerError", (await Failure((500, "{}"))).details!.Single());
        Assert.Equal("API call failed, no error returned", (await Failure((200, "{\"success\":false}"))).details!.Single());
        Assert.Equal("No status returned", (await Failure((200, "{\"success\":true}"))).details!.Single());
        // A free port has no listener, so the connection is refused; the plain text "OK" is not
        // JSON and gives a detail containing "invalid".
        Assert.Contains("refused", (await Failure((200, ""), $"http://127.0.0.1:{Support.FreePort()}")).details!.Single());
        Assert.Contains("invalid", (await Failure((200, "OK"))).details!.Single());
    }

    [Fact]
    public void StatusUpdateThatAwaitsTheResponseHoldsTheCallerUntilTheServiceAnswers()
    {
        using var service = new Listener();
        bool answered = false;
        service.Answer = _ => { Thread.Sleep(300); answered = true; return (200, "{\"success\":true}"); };

        // Passing true as the last argument is expected to block: answered must already be set,
        // after the listener's 300 ms sleep, when API_Update returns.
        SSAPI.StatusUpdate.API_Update(new SSAPI.UpdateStatusUpdateRequest { status = new SSAPI.StatusUpdate { status_id = 1, code = "complete" } }, service.Url, "t", true);
        Assert.True(answered);
    }
}
