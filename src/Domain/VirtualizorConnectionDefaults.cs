/*
 * Default port and request path for reaching a Virtualizor panel.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public static class VirtualizorConnectionDefaults
{
    public const int Port = 4085;

    public const string Path = "/index.php";
}
