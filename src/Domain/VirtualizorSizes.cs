namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

/// <summary>
/// The conversion between the sizes the panel speaks in and the sizes the rest of the system
/// keeps, which are always in bytes.
/// </summary>
public static class VirtualizorSizes
{
    /// <summary>
    /// Binary units: 1 MB is 1024 × 1024 bytes, so 2 MB becomes 2,097,152 bytes, and 1 GB below is
    /// 1024 MB.
    /// </summary>
    private const long BytesPerMb = 1_048_576;
    private const long BytesPerGb = 1_073_741_824;

    /// <summary>
    /// Converts a size the panel gives in megabytes to bytes.
    /// </summary>
    /// <param name="megabytes">The size the panel gives, or <see langword="null"/> when it gave none.</param>
    /// <returns>The size in bytes, or <see langword="null"/> when the panel gave none.</returns>
    public static long? FromMegabytes(long? megabytes) => Scale(megabytes, BytesPerMb);

    /// <summary>
    /// Converts a size the panel gives in gigabytes to bytes.
    /// </summary>
    /// <param name="gigabytes">The size the panel gives, or <see langword="null"/> when it gave none.</param>
    /// <returns>The size in bytes, or <see langword="null"/> when the panel gave none.</returns>
    public static long? FromGigabytes(long? gigabytes) => Scale(gigabytes, BytesPerGb);

    /// <summary>
    /// Null and negative sizes give null. So does any size whose product would overflow long: the
    /// gigabyte limit is 8,589,934,591, and one more gives null, not a wrapped value.
    /// </summary>
    private static long? Scale(long? value, long unit) =>
        value is >= 0 and var size && size <= long.MaxValue / unit ? size * unit : null;
}
