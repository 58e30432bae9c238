/*
 * Builds a MainViewModel from an ssconnect link and checks that only a link with host 1 and the
 * http path makes the request in its extraData. Links with another scheme, host 0 or an unknown
 * path are expected to make no request and to show the link itself as status.
 */
using ObvoDex.ViewModels;
using Xunit;

namespace ObvoDex.Tests;

public class DispatchTests
{
    [Fact]
    public void HttpLinkMakesItsRequest()
    {
        using var target = new Listener();
        var view = new MainViewModel(Support.Link("http/5", new { request = new { method = "GET", url = target.Url + "/ping" } }));

        Support.Until(() => view.Status == "Response received");
        var request = Assert.Single(target.Requests);
        Assert.Equal(("GET", "/ping"), (request.Method, request.Path));
    }

    [Theory]
    [InlineData("other://1/http/5?extraData=")]
    [InlineData("ssconnect://0/http/5?extraData=")]
    [InlineData("ssconnect://1/unknown/5?extraData=")]
    public void OtherLinksAreLeftAlone(string link)
    {
        using var target = new Listener();
        link += Uri.EscapeDataString($"{{\"request\":{{\"method\":\"GET\",\"url\":\"{target.Url}/\"}}}}");
        var view = new MainViewModel(link);

        // Nothing is sent when a link is left alone, so the test waits a fixed half second before
        // it checks that.
        Thread.Sleep(500);
        Assert.Equal(link, view.Status);
        Assert.Empty(target.Requests);
    }
}
