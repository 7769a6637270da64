using System.Linq;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;

/// <summary>
/// A parsed Virtualizor JSON answer for error / done detection.
/// A top-level <c>error</c> field that is present and not empty means failure,
/// while a missing or empty field means success.
/// </summary>
internal sealed class VirtualizorAnswer
{
    /// <summary>
    /// Only TryParse calls this, so Root is always an object, which TryGetProperty requires (it
    /// throws on other kinds).
    /// </summary>
    private VirtualizorAnswer(JsonElement root) => Root = root;

    /// <summary>Root object of the parsed answer.</summary>
    public JsonElement Root { get; }

    /// <summary>
    /// True when the answer carries a non-empty <c>error</c> field — the request failed.
    /// </summary>
    public bool HasError
    {
        get
        {
            // Only the top level is checked; an error nested deeper is not seen.
            return Root.TryGetProperty(VirtualizorActs.Error, out var e) && !IsEmpty(e);
        }
    }

    /// <summary>
    /// True when the answer carries a non-empty <c>done</c> field — the operation succeeded.
    /// </summary>
    public bool IsDone
    {
        get
        {
            return Root.TryGetProperty(VirtualizorActs.Done, out var d) && !IsEmpty(d);
        }
    }

    /// <summary>
    /// Parses raw text into a Virtualizor answer; returns null when the text is not a JSON object.
    /// </summary>
    public static VirtualizorAnswer? TryParse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // The document is disposed when this block exits, so the root is cloned; without the
            // clone, Root would read from released memory.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? new VirtualizorAnswer(document.RootElement.Clone())
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON gives null, the same as a non-object reply.
            return null;
        }
    }

    // Empty values of any kind — null, "", "0", false, 0, an empty array or
    // an empty object — all count as "not set".
    private static bool IsEmpty(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.False or JsonValueKind.Null => true,
        JsonValueKind.Number => value.TryGetInt64(out var n) && n == 0,
        JsonValueKind.String => value.GetString() is "" or "0",
        JsonValueKind.Array => value.GetArrayLength() == 0,
        JsonValueKind.Object => !value.EnumerateObject().Any(),
        _ => false,
    };
}
