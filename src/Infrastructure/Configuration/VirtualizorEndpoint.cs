using System;
using System.Collections.Generic;
using System.Linq;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;

/// <summary>
/// Resolved panel: API base address, one owner and the credential pair authenticating
/// both every command and the interactive console.
/// </summary>
public sealed class VirtualizorEndpoint
{
    private const string ArgumentSeparator = "&";
    private const string ValueSeparator = "=";

    private readonly string _key;
    private readonly string _password;

    private VirtualizorEndpoint(
        Uri baseAddress,
        string key,
        string password,
        int ownerId)
    {
        BaseAddress = baseAddress;
        _key = key;
        _password = password;
        OwnerId = ownerId;
    }

    /// <summary>Address of the server's control panel (secured connection).</summary>
    public Uri BaseAddress { get; }

    /// <summary>User identifier every product this server owns is created under.</summary>
    public int OwnerId { get; }

    /// <summary>
    /// Endpoint for a server, or null when the key, the password or the owner identifier is
    /// missing, unusable or not secured — none of which should make this provider skip an
    /// install as a whole.
    /// </summary>
    public static VirtualizorEndpoint? TryCreate(PanelServerConnection server)
    {
        // Both secrets travel in the query string, so a connection without TLS is refused. The
        // owner id is trimmed before parsing.
        if (!server.UseSsl
            || server.ApiToken is not { } key
            || server.Password is not { } password
            || !IsUsableSecret(key)
            || !IsUsableSecret(password)
            || !VirtualizorIds.TryParse(server.AccountId?.Trim(), out var ownerId))
        {
            return null;
        }

        Uri baseAddress;
        try
        {
            // A malformed server address throws ArgumentException, which is treated like any other
            // unusable setting and gives null instead of failing the install.
            baseAddress = PanelServerAddress.BaseUri(server, VirtualizorConnectionDefaults.Port);
        }
        catch (ArgumentException)
        {
            return null;
        }

        return new VirtualizorEndpoint(baseAddress, key, password, ownerId);
    }

    /// <summary>
    /// Address of one command reply: the caller's parameters plus the panel's fixed protocol
    /// ones (the JSON selection and the two authentication codes).
    /// </summary>
    public Uri Resolve(IEnumerable<KeyValuePair<string, string>> query)
    {
        // The caller's parameters come first and the protocol ones are appended after them.
        var parts = new List<KeyValuePair<string, string>>();
        parts.AddRange(query);
        parts.Add(new KeyValuePair<string, string>(VirtualizorActs.AdminKey, _key));
        parts.Add(new KeyValuePair<string, string>(VirtualizorActs.AdminPassword, _password));
        parts.Add(new KeyValuePair<string, string>(VirtualizorActs.Format, VirtualizorActs.Json));
        // The signature is recomputed from the password on every call.
        parts.Add(new KeyValuePair<string, string>(
            VirtualizorActs.Signature, VirtualizorSignature.Create(_password)));

        // Each name and value is escaped separately, so an "&" or "=" inside a secret cannot split
        // or forge an argument. IsUsableSecret does not exclude them.
        var line = string.Join(
            ArgumentSeparator,
            parts.Select(pair => Uri.EscapeDataString(pair.Key)
                + ValueSeparator + Uri.EscapeDataString(pair.Value)));

        // The path is always /index.php, replacing any path on the base address.
        return new UriBuilder(BaseAddress) { Path = VirtualizorConnectionDefaults.Path, Query = line }.Uri;
    }

    /// <summary>
    /// Rejects empty secrets and any secret containing whitespace or control characters.
    /// </summary>
    private static bool IsUsableSecret(string secret) =>
        secret.Length > 0 && !secret.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));

    /// <inheritdoc />
    public override string ToString() =>
        $"VirtualizorEndpoint {{ BaseAddress = {BaseAddress}, OwnerId = {OwnerId}, Key = ***, Password = *** }}";
}
