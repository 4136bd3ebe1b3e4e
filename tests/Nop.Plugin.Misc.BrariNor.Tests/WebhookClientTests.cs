/*
 * Tests the signature check of WebhookClient and the retry rule of PostSignedAsync, using
 * StoreHost.Sign for the expected signature and a RecordingHandler that answers every request with
 * one status.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Nop.Plugin.Misc.BrariNor.Services;

namespace Nop.Plugin.Misc.BrariNor.Tests;

public class WebhookClientTests
{
    [Fact]
    public void Signature_check_ignores_case_and_whitespace_and_refuses_wrong_key_or_stale_pieces()
    {
        // The signed text is the timestamp, a dot, then the body. Changing the key, timestamp or
        // body breaks the match, and a null signature fails.
        var signature = StoreHost.Sign("key", "1700000000.{\"a\":1}");

        Assert.True(WebhookClient.VerifySignature("key", "1700000000", "{\"a\":1}", "  " + signature.ToUpperInvariant() + "\n"));
        Assert.False(WebhookClient.VerifySignature("other", "1700000000", "{\"a\":1}", signature));
        Assert.False(WebhookClient.VerifySignature("key", "1700000001", "{\"a\":1}", signature));
        Assert.False(WebhookClient.VerifySignature("key", "1700000000", "{\"a\":2}", signature));
        Assert.False(WebhookClient.VerifySignature("key", "1700000000", "{\"a\":1}", null));
    }

    /// <summary>
    /// A 4xx answer comes back after one attempt and a 5xx after two, and every attempt carries the
    /// site id of the key.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, 1, true)]
    [InlineData(HttpStatusCode.Unauthorized, 1, false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, 2, false)]
    public async Task Client_errors_are_final_and_server_errors_are_retried_once(HttpStatusCode status, int attempts, bool ok)
    {
        var brariNor = new RecordingHandler(status);
        using var host = new StoreHost(() => brariNor);

        var result = await host.RunAsync(sp => sp.GetRequiredService<WebhookClient>()
            .PostSignedAsync(StoreHost.ApiBase + "/api/v1/nopcommerce/heartbeat", new { a = 1 }, "key"));

        Assert.Equal(ok, result.Ok);
        Assert.Equal((int)status, result.StatusCode);
        Assert.Equal(attempts, brariNor.Requests.Count);
        Assert.All(brariNor.Requests, r => Assert.Equal(StoreHost.SiteId("key"), r.Site));
    }
}
