using System.Net;
using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;

/// <summary>The wire edge: the only type that talks to the Virtualizor API, the one
/// owner of the panel's body shape. It flattens a <see cref="VirtualizorCall"/> into an HTTP
/// request, sends it through the shared <see cref="PluginHttp"/> transport, and turns the
/// answer into a classified <see cref="VirtualizorResult{T}"/>.</summary>
internal sealed class VirtualizorSender
{
    private const string JsonMediaType = "application/json";

    /// <summary>
    /// The client is supplied from outside and is never disposed here.
    /// </summary>
    private readonly HttpClient _client;
    private readonly PluginHttp _http;
    private readonly VirtualizorEndpoint _endpoint;
    private readonly ILogger _logger;
    private readonly VirtualizorLimits _limits;

    public VirtualizorSender(
        HttpClient client,
        VirtualizorEndpoint endpoint,
        ILogger logger,
        VirtualizorLimits limits,
        TimeProvider time)
    {
        _client = client;
        // Deadlines for both sending and reading are measured against this time provider.
        _http = new PluginHttp(time);
        _endpoint = endpoint;
        _logger = logger;
        _limits = limits;
    }

    public async Task<VirtualizorResult<VirtualizorAnswer>> SendAsync(
        VirtualizorCall call,
        CancellationToken ct)
    {
        // Disposing the message also disposes any form content attached to it.
        using var message = BuildMessage(call);

        HttpResponseMessage response;
        try
        {
            response = await _http
                .SendAsync(_client, message, _limits.Deadline, ct);
        }
        catch (PluginHttpException exception)
        {
            // No response exists yet, so the failure carries no status code.
            throw Translate(call, status: null, exception);
        }

        // The response is disposed on every path, including when classification throws.
        using (response)
        {
            string text;
            try
            {
                // A redirect or a wrong host is not an answer, and it is caught before a single
                // body byte is read.
                RequirePanelAnswer(call, response);

                var content = await _http
                    .ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct);
                // Encoding.UTF8 replaces invalid byte sequences rather than throwing, so a mangled
                // body is caught later by the JSON parse.
                text = System.Text.Encoding.UTF8.GetString(content);
            }
            catch (PluginHttpException exception)
            {
                // An answer had already arrived here, so its status is kept alongside the fault.
                throw Translate(call, response.StatusCode, exception);
            }

            // Classification runs outside the try, so its exceptions pass through untranslated.
            return Classify(call, response.StatusCode, text);
        }
    }

    /// <summary>Maps a transport fault to the panel's failure kind, keeping the status when an
    /// answer had already arrived.</summary>
    private static VirtualizorApiException Translate(
        VirtualizorCall call,
        HttpStatusCode? status,
        PluginHttpException exception)
    {
        var (kind, detail) = exception.Fault switch
        {
            // An oversized answer is nobody's network - the panel spoke, and too much of it.
            PluginHttpFault.ResponseTooLarge =>
                (VirtualizorApiFailureKind.Unexpected, "the answer is larger than the plugin reads"),

            // An answer from another host is not the panel's answer.
            PluginHttpFault.Rejected =>
                (VirtualizorApiFailureKind.Unexpected, "the answer did not come from the panel's address"),

            PluginHttpFault.TimedOut =>
                (VirtualizorApiFailureKind.TimedOut, "the panel did not answer within the deadline"),

            PluginHttpFault.Denied =>
                (VirtualizorApiFailureKind.Unreachable, "the panel could not be reached or its certificate is not trusted"),

            _ => (VirtualizorApiFailureKind.Unexpected, "the request failed"),
        };

        // A timeout during the read of a 200 answer becomes TimedOut carrying 200. A timeout while
        // sending carries no status.
        return status is { } code
            ? new VirtualizorApiException(kind, call.Operation, code, detail)
            : new VirtualizorApiException(kind, call.Operation, detail);
    }

    /// <summary>Refuses a redirect or an answer from another host: a <b>3xx</b> is the panel
    /// sending the query somewhere else rather than answering, and a final request URI on
    /// another host is the same thing - so neither is an accepted body.
    /// <see cref="PluginHttp.EnsureFinalHost"/> carries the host half of the rule; the status
    /// half stays here.</summary>
    private void RequirePanelAnswer(VirtualizorCall call, HttpResponseMessage response)
    {
        var status = response.StatusCode;
        // Any 3xx fails, including 304, before the body is read.
        if ((int)status is >= 300 and < 400)
        {
            throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                call.Operation,
                response.StatusCode,
                "the panel answered with a redirect");
        }

        PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
    }

    /// <summary>Classifies the answer by its status and its `error` field.</summary>
    private VirtualizorResult<VirtualizorAnswer> Classify(
        VirtualizorCall call,
        HttpStatusCode status,
        string text)
    {
        // Anything outside 200-299 fails. For example, 404 is Unexpected and 503 is ServerError.
        if ((int)status is < 200 or > 299)
        {
            // 4xx is Unexpected; only 5xx is ServerError.
            var kind = (int)status >= 500
                ? VirtualizorApiFailureKind.ServerError
                : VirtualizorApiFailureKind.Unexpected;
            throw new VirtualizorApiException(kind, call.Operation, status, "unexpected answer");
        }

        var answer = VirtualizorAnswer.TryParse(text)
            ?? throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                call.Operation,
                status,
                "the answer is not the panel's JSON");

        // A panel-side `error` is a normal failed result, not an exception. Only the operation is
        // logged, never the body.
        if (answer.HasError)
        {
            _logger.LogWarning("Virtualizor {Operation} was refused by the panel.", call.Operation);
            return VirtualizorResult<VirtualizorAnswer>.Fail(VirtualizorFailure.Refused);
        }

        return VirtualizorResult<VirtualizorAnswer>.Accept(answer);
    }

    private HttpRequestMessage BuildMessage(VirtualizorCall call)
    {
        // The HTTP method follows only from whether a form is present.
        var message = new HttpRequestMessage(
            call.Form is null ? HttpMethod.Get : HttpMethod.Post,
            _endpoint.Resolve(call.Query));

        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        if (call.Form is { } form)
            message.Content = new FormUrlEncodedContent(form);

        return message;
    }
}
