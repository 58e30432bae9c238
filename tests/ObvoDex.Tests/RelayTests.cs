/*
 * Checks how a link with the http path relays a request. The method, body and headers must arrive
 * at the target as described. When a response_url is given, the target's answer must be posted
 * there with the response token, and a request the service sends back must be run. A refusal from
 * the service must be shown and reported as an error status, and a response_url without a token
 * must stop the request before anything is sent.
 */
using System.Text.Json.Nodes;
using ObvoDex.ViewModels;
using Xunit;

namespace ObvoDex.Tests;

public class RelayTests
{
    [Fact]
    public void PostArrivesAsDescribed()
    {
        using var target = new Listener();
        // Content-Type is one of the described headers, so the target must receive it as well as
        // the custom one.
        var headers = new[] { new { key = "Content-Type", value = "text/plain; charset=utf-8" }, new { key = "X-Salon", value = "7" } };
        var view = new MainViewModel(Support.Link("http/5", new { request = new { method = "POST", url = target.Url + "/orders", body = "a=1", headers } }));

        Support.Until(() => view.Status == "Response received");
        var request = Assert.Single(target.Requests);
        Assert.Equal(("POST", "/orders", "a=1"), (request.Method, request.Path, request.Body));
        Assert.Equal(("text/plain; charset=utf-8", "7"), (request.Headers["Content-Type"], request.Headers["X-Salon"]));
    }

    [Fact]
    public void ResponseIsForwardedAndTheServicesFollowUpRequestRun()
    {
        using var target = new Listener();
        // One listener plays both the target and the service at response_url: the service path
        // answers success with a follow-up DELETE request, and every other path answers 201
        // "made".
        target.Answer = request => request.Path == "/v1/http/response"
            ? (200, $"{{\"success\":true,\"request\":{{\"request\":{{\"method\":\"DELETE\",\"url\":\"{target.Url}/follow-up\"}}}}}}")
            : (201, "made");
        var view = new MainViewModel(Support.Link("http/9", new
        {
            request = new { method = "GET", url = target.Url + "/make" },
            response_url = target.Url + "/v1/http/response",
            response_token = "tok",
            response_extra_fields = new[] { new { extra_field = "k", value = "v" } }
        }));

        Support.Until(() => view.Status == "Response received");
        var forwarded = target.Requests.Single(r => r.Path == "/v1/http/response");
        var body = JsonNode.Parse(forwarded.Body)!;
        Assert.Equal("Bearer tok", forwarded.Headers["Authorization"]);
        // Status id 9 comes from the link's path "http/9", and the forwarded response must carry
        // the target's status code, its body and the extra fields given in the link.
        Assert.Equal(9, (int)body["status_id"]!);
        Assert.Equal((201, "made"), ((int)body["response"]!["status_code"]!, (string)body["response"]!["body"]!));
        Assert.Equal("v", (string)body["response"]!["extra_fields"]![0]!["value"]!);
        Assert.Equal("DELETE", target.Requests.Single(r => r.Path == "/follow-up").Method);
    }

    [Fact]
    public void ServiceRefusalIsShownAndSentAsError()
    {
        using var target = new Listener();
        using var service = new Service();
        // The response token "wrong" makes the replacement service answer 401 with the message
        // "Invalid API token". That message is expected both as the view's status and as the text
        // of exactly one error update.
        var view = new MainViewModel(Support.Link("http/9", new
        {
            request = new { method = "GET", url = target.Url },
            response_url = service.Url + "/v1/http/response",
            response_token = "wrong"
        }));

        Support.Until(() => service.Received("/v1/status/update").Count > 0);
        Assert.Equal("Invalid API token", view.Status);
        var status = service.Received("/v1/status/update").Single()["status"]!;
        Assert.Equal((9, "error", "Invalid API token"), ((int)status["status_id"]!, (string)status["code"]!, (string)status["text"]!));
    }

    [Fact]
    public void ResponseUrlWithoutTokenMakesNoRequest()
    {
        using var target = new Listener();
        // A response_url is given without a response_token.
        var view = new MainViewModel(Support.Link("http/9", new { request = new { method = "GET", url = target.Url }, response_url = target.Url }));

        Thread.Sleep(500);
        Assert.Equal("Did not make request as response path is invalid - missing token", view.Status);
        Assert.Empty(target.Requests);
    }
}
