/*
 * Table checks on the plug-in's parsing helpers alone, with no panel or provider: ids, hostnames,
 * product options and size conversions. Each row pairs an input with the expected answer, so the
 * limits can be read from the data.
 */
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Tests;

/// <summary>The limits of the values every job parses: ids, hostnames, product options and sizes.</summary>
public sealed class DomainTests
{
    /// <summary>
    /// Columns: text, TryParse's answer, and TryParseNonNegative's answer. "0" passes only the
    /// non-negative parse, and ten digits fail both, which caps ids at nine digits.
    /// </summary>
    [Theory]
    [InlineData("1", true, true)]
    [InlineData("0", false, true)]
    [InlineData("999999999", true, true)]
    [InlineData("1000000000", false, false)]
    [InlineData("07", false, false)]
    [InlineData("-1", false, false)]
    [InlineData(" 1", false, false)]
    [InlineData(null, false, false)]
    public void Ids_are_plain_digits_without_a_leading_zero(string? text, bool id, bool nonNegative)
    {
        Assert.Equal(id, VirtualizorIds.TryParse(text, out _));
        Assert.Equal(nonNegative, VirtualizorIds.TryParseNonNegative(text, out _));
    }

    [Theory]
    [InlineData("web-1.example.test", true)]
    [InlineData("Web1.example.test", false)]
    [InlineData("-web.example.test", false)]
    [InlineData("web-.example.test", false)]
    [InlineData("web..test", false)]
    [InlineData("web.test.", false)]
    [InlineData("web_1.test", false)]
    public void Hostnames_are_lowercase_labels(string name, bool valid) => Assert.Equal(valid, VirtualizorNames.IsValid(name));

    [Fact]
    public void Hostnames_are_bounded_by_label_and_whole_length()
    {
        // 63 is the largest label shown as accepted: three such labels, 61 more characters and
        // three dots make 253, which passes; 62 characters make 254, which fails, and a
        // 64-character label fails alone.
        var label = new string('a', 63);

        Assert.True(VirtualizorNames.IsValid($"{label}.{label}.{label}.{new string('b', 61)}"));
        Assert.False(VirtualizorNames.IsValid($"{label}.{label}.{label}.{new string('b', 62)}"));
        Assert.False(VirtualizorNames.IsValid(label + "a.test"));
    }

    /// <summary>
    /// Columns: serverId, ipv4, expected node, and expected address count. With no options the node
    /// is null and the count is 1, while "0" is accepted for both keys.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, 1)]
    [InlineData("0", "16", 0, 16)]
    [InlineData("5", "0", 5, 0)]
    public void Product_options_read_the_node_and_address_count(string? node, string? ipv4, int? nodeId, int count)
    {
        var options = new Dictionary<string, string>();
        if (node is not null)
        {
            options["serverId"] = node;
        }

        if (ipv4 is not null)
        {
            options["ipv4"] = ipv4;
        }

        Assert.Equal(new VirtualizorProductOptions(nodeId, count), VirtualizorProductOptions.TryRead(options));
    }

    /// <summary>
    /// One bad key makes TryRead return null for the whole read; the bad key is not skipped while
    /// the rest is kept.
    /// </summary>
    [Theory]
    [InlineData("serverId", "x")]
    [InlineData("serverId", "-1")]
    [InlineData("ipv4", "17")]
    [InlineData("ipv4", "01")]
    public void A_bad_product_option_spoils_the_whole_read(string key, string value) =>
        Assert.Null(VirtualizorProductOptions.TryRead(new Dictionary<string, string> { [key] = value }));

    [Fact]
    public void Sizes_become_bytes_and_what_cannot_be_held_becomes_unknown()
    {
        // 2 MB is 2 × 1,048,576 bytes. 8,589,934,591 GB is 2^63 − 2^30 bytes and fits in a long,
        // but one more GB is 2^63 bytes, which overflows and becomes null.
        Assert.Equal(2_097_152, VirtualizorSizes.FromMegabytes(2));
        Assert.Equal(8_589_934_591L * 1_073_741_824, VirtualizorSizes.FromGigabytes(8_589_934_591));
        Assert.Null(VirtualizorSizes.FromGigabytes(8_589_934_592));
        Assert.Null(VirtualizorSizes.FromMegabytes(-1));
        Assert.Null(VirtualizorSizes.FromMegabytes(null));
    }
}
