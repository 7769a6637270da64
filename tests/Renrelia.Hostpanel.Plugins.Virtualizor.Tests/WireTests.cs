/*
 * Tests the HTTP edge of the Virtualizor client: how VirtualizorApiClient classifies answers that
 * are not a usable panel reply, and how the connection test reports a panel that answers wrongly
 * or not at all. It also covers which endpoint settings are refused before any request, how
 * VirtualizorWireMapper reads listed servers and how page limits bound the hostname search. Some
 * tests build the client directly over a Canned handler whose delegate makes each response. Others
 * go through the Harness and its provider, advancing its clock by hand wherever a wait is
 * involved.
 */
using System.Net;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Tests;

/// <summary>The wire edge: the endpoint, the sender's classification, the mapper and the listing bound.</summary>
public sealed class WireTests
{
    /// <summary>
    /// Shared by the direct client tests; TryCreate must accept it, as the null-forgiving operator
    /// in Client and Reading assumes.
    /// </summary>
    private static readonly PanelServerConnection Connection = new(1, "panel.test", null, true, "testkey", Harness.Pass, "1");

    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, "{}", false, VirtualizorApiFailureKind.ServerError, "HTTP 503")]
    [InlineData(HttpStatusCode.NotFound, "{}", false, VirtualizorApiFailureKind.Unexpected, "HTTP 404")]
    [InlineData(HttpStatusCode.Found, "{}", false, VirtualizorApiFailureKind.Unexpected, "redirect")]
    [InlineData(HttpStatusCode.OK, "{}", true, VirtualizorApiFailureKind.Unexpected, "panel's address")]
    [InlineData(HttpStatusCode.OK, "<html></html>", false, VirtualizorApiFailureKind.Unexpected, "not the panel's JSON")]
    [InlineData(HttpStatusCode.OK, "{\"ostemplates\": \"0123456789abcdef\"}", false, VirtualizorApiFailureKind.Unexpected, "larger than")]
    public async Task An_answer_that_is_not_the_panel_answer_throws_by_kind(
        HttpStatusCode status, string body, bool otherHost, VirtualizorApiFailureKind kind, string problem)
    {
        // The response's RequestMessage is what the client sees as the request answered, so
        // pointing it at another host makes the reply look as if it came from elsewhere.
        var handler = new Canned((request, _) => Task.FromResult(new HttpResponseMessage(status)
        {
            Content = new StringContent(body),
            RequestMessage = otherHost ? new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.test:4085/index.php") : request,
        }));

        // With maxBody 30, the ostemplates body of 35 bytes is over the limit, while "{}" and the
        // 13-byte HTML stay under it and fail on status, host or parsing instead. The 302 row
        // counts as a redirect because a bare HttpMessageHandler does not follow it.
        var thrown = await Assert.ThrowsAsync<VirtualizorApiException>(() => Client(handler, maxBody: 30).ListImagesAsync(default));

        Assert.Equal(kind, thrown.Kind);
        Assert.Contains(problem, thrown.Message);
    }

    [Fact]
    public async Task An_error_answer_is_a_refusal_not_an_exception()
    {
        var handler = new Canned((request, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{\"error\": [\"no\"]}"), RequestMessage = request,
        }));

        // A 200 answer whose JSON carries an error list returns a result with a Refused failure
        // instead of throwing.
        Assert.Equal(VirtualizorFailure.Refused, (await Client(handler).ListImagesAsync(default)).Failure);
    }

    [Theory]
    [InlineData("unreachable", PanelConnectionOutcome.Unreachable)]
    [InlineData("silent", PanelConnectionOutcome.TimedOut)]
    [InlineData("broken", PanelConnectionOutcome.UnexpectedAnswer)]
    public async Task The_connection_test_tells_why_the_panel_gave_no_answer(string panel, PanelConnectionOutcome outcome)
    {
        // "unreachable" throws as a failed connection, "silent" waits until its token is
        // cancelled, and "broken" answers HTTP 500.
        var handler = new Canned(async (request, ct) =>
        {
            if (panel == "silent")
            {
                await Task.Delay(Timeout.Infinite, ct);
            }

            return panel == "unreachable"
                ? throw new HttpRequestException("connection refused")
                : new HttpResponseMessage(HttpStatusCode.InternalServerError) { RequestMessage = request };
        });
        var h = new Harness(handler);

        var test = h.Provider().TestServerConnectionAsync(new PanelTestConnectionContext(h.Server), default);
        // The clock moves one second per step, up to 100 seconds, so the silent case's timeout can
        // come due without real waiting.
        for (var step = 0; step < 100 && !test.IsCompleted; step++)
        {
            h.Time.Advance(TimeSpan.FromSeconds(1));
            await Task.Delay(1);
        }

        // In the connection test, the 500 answer is reported as UnexpectedAnswer.
        Assert.Equal(outcome, (await test).Outcome);
    }

    [Theory]
    [InlineData(false, "testkey", Harness.Pass, "1", "panel.test")]
    [InlineData(true, "test key", Harness.Pass, "1", "panel.test")]
    [InlineData(true, "testkey", "", "1", "panel.test")]
    [InlineData(true, "testkey", Harness.Pass, "0", "panel.test")]
    [InlineData(true, "testkey", Harness.Pass, "one", "panel.test")]
    [InlineData(true, "testkey", Harness.Pass, "1", "panel test")]
    public async Task An_unusable_endpoint_is_refused_without_a_call(bool ssl, string key, string password, string owner, string host)
    {
        // Each row spoils one setting of an otherwise good connection: plain HTTP, a key with a
        // space, an empty password, owner "0" or a non-number, or a host with a space.
        var h = new Harness { Server = new PanelServerConnection(1, host, null, ssl, key, password, owner) };

        var test = await h.Provider().TestServerConnectionAsync(new PanelTestConnectionContext(h.Server), default);
        var start = await h.Provider().StartServerAsync(h.Account(), default);

        Assert.Equal((PanelConnectionOutcome.Misconfigured, PanelRefusalReason.TransportFailure), (test.Outcome, start.Reason!.Value));
        // The handler sees no request, so both refusals happen before anything is sent.
        Assert.Equal(0, h.Handler.Calls);
    }

    [Theory]
    [InlineData("{\"vs\": [{\"vpsid\": 3, \"uid\": \"1\", \"hostname\": \"a.test\", \"ip\": \"192.0.2.9\"}, {\"vpsid\": 0, \"uid\": 1, \"hostname\": \"b.test\"}]}")]
    [InlineData("{\"vs\": {\"3\": {\"vpsid\": \"3\", \"uid\": 1, \"hostname\": \"a.test\", \"ip\": \"192.0.2.9\"}, \"4\": {\"vpsid\": 4, \"hostname\": \"b.test\"}}}")]
    public void Both_row_shapes_map_alike_and_rows_without_ids_are_skipped(string answer)
    {
        // Rows come either as an array or as an object keyed by id, with vpsid and uid as numbers
        // or strings.
        var listed = VirtualizorWireMapper.ListedServers(JsonDocument.Parse(answer).RootElement);

        // Only vps 3 maps: the row with vpsid 0 and the row lacking a uid are both left out.
        Assert.Equal([new(3, "a.test", 1, "192.0.2.9")], listed);
    }

    [Fact]
    public async Task A_hostname_search_that_never_reaches_a_short_page_throws()
    {
        var h = new Harness();
        // Three servers of user 1 fill three pages of one, so only a fourth page can come back
        // short.
        for (var index = 0; index < 3; index++)
        {
            h.Ask("act", "addvs", "uid", "1", "plid", "1", "osid", "100", "hostname", $"s{index}.test", "rootpass", "pw");
        }

        // Builds a client over the harness's HTTP client and clock, with pages of one and the
        // given page limit.
        VirtualizorApiClient Reading(int pages) => new(h.Client, VirtualizorEndpoint.TryCreate(Connection)!, h.Time,
            NullLogger.Instance, VirtualizorLimits.Default with { PageSize = 1, MaxPages = pages });

        // With three pages all full, the search cannot tell the list has ended and throws;
        // allowing four lets it reach the short page and return only s2.test.
        await Assert.ThrowsAsync<VirtualizorApiException>(() => Reading(3).FindByHostnameAsync("s2.test", default));
        Assert.Single((await Reading(4).FindByHostnameAsync("s2.test", default)).Value);
    }

    /// <summary>
    /// The default body limit is 1,048,576 bytes; the system clock serves these tests because none
    /// of them waits on time.
    /// </summary>
    private static VirtualizorApiClient Client(HttpMessageHandler handler, int maxBody = 1_048_576) =>
        new(new HttpClient(handler), VirtualizorEndpoint.TryCreate(Connection)!, TimeProvider.System,
            NullLogger.Instance, VirtualizorLimits.Default with { MaxBodyBytes = maxBody });

    /// <summary>
    /// Answers every request with whatever the delegate returns, so no network is involved.
    /// </summary>
    private sealed class Canned(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request, ct);
    }
}
