// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>A plug-in's HTTP exchange failed; Fault says how.</summary>
public sealed class PluginHttpException : Exception
{
    public PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
        : base(message, inner) => Fault = fault;

    public PluginHttpFault Fault { get; }
}

/// <summary>Sends and reads within a deadline kept on the given clock.</summary>
public sealed class PluginHttp
{
    private const int ChunkBytes = 81920;

    private readonly TimeProvider _time;

    public PluginHttp(TimeProvider time) => _time = time;

    /// <summary>Sends the message and returns once the answer's headers arrived.</summary>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        HttpRequestMessage message,
        TimeSpan deadline,
        CancellationToken ct) =>
        WithinAsync(deadline, token => client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token), ct);

    /// <summary>Reads the answer's body, failing with ResponseTooLarge past maxBytes.</summary>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        int maxBytes,
        TimeSpan deadline,
        CancellationToken ct) =>
        WithinAsync(deadline, async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var chunk = new byte[ChunkBytes];
            int read;
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge, "The answer is larger than allowed.");
                }

                body.Write(chunk, 0, read);
            }

            return body.ToArray();
        }, ct);

    /// <summary>Fails with Rejected when the answer came from another host or port than baseAddress.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        if (response.RequestMessage?.RequestUri is not { } final
            || Uri.Compare(final, baseAddress, UriComponents.HostAndPort, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.Rejected, "The answer came from another address.");
        }
    }

    private async Task<T> WithinAsync<T>(TimeSpan deadline, Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        using var timeout = new CancellationTokenSource(deadline, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, "The deadline passed.", exception);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Denied, "The connection failed.", exception);
        }
    }
}
