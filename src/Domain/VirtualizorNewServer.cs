/*
 * Holds the inputs for a server creation request as read-only properties that the constructor sets
 * once.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed class VirtualizorNewServer
{
    /// <summary>
    /// Stores each value as given; nothing is validated here.
    /// </summary>
    public VirtualizorNewServer(int ownerId, int nodeId, int planId, int osId,
        string hostname, string rootPassword, string sshKey, int ipv4Count)
    {
        OwnerId = ownerId;
        NodeId = nodeId;
        PlanId = planId;
        OsId = osId;
        Hostname = hostname;
        RootPassword = rootPassword;
        SshKey = sshKey;
        Ipv4Count = ipv4Count;
    }

    public int OwnerId { get; }

    public int NodeId { get; }

    public int PlanId { get; }

    public int OsId { get; }

    public string Hostname { get; }

    public string RootPassword { get; }

    public string SshKey { get; }

    public int Ipv4Count { get; }

    /// <summary>
    /// Lists every field except the SSH key and shows the root password as ***, so the resulting
    /// string contains neither secret value.
    /// </summary>
    public override string ToString()
    {
        return $"VirtualizorNewServer {{ OwnerId = {OwnerId}, NodeId = {NodeId}, PlanId = {PlanId}, OsId = {OsId}, " +
               $"Hostname = {Hostname}, RootPassword = ***, Ipv4Count = {Ipv4Count} }}";
    }
}
