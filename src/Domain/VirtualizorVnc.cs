namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

/// <summary>
/// The means of reaching a Virtualizor guest's console.
/// </summary>
/// <param name="Host">The address the console is reached at.</param>
/// <param name="Port">The port the console is reached at.</param>
/// <param name="Password">The credential the console is opened with, or <see langword="null"/> when the panel gave none.</param>
public sealed record VirtualizorVnc(string Host, int Port, string? Password)
{
    /// <inheritdoc/>
    public override string ToString() => $"VirtualizorVnc {{ Host = {Host}, Port = {Port}, Password = *** }}";
}
