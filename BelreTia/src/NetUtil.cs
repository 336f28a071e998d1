/*
 * Finds local IPv4 adapters and picks one to use, lists every up IPv4 address, and checks whether
 * a TCP port can be bound. Pick and AllIPv4 apply the same filter: the interface is up, is not
 * loopback, and the address is IPv4 unicast. Pick then ranks what is left, using IsVirtual's
 * case-insensitive substring test of the interface name and description against VirtualHints.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelreTia;

public static class NetUtil
{
    public sealed record Adapter(string Ip, string Mac, string Name);

    /// <summary>Configured IP if given (the matching adapter when present), else the best real adapter (up, not loopback,
    /// real IPv4, not a virtual interface, prefers one with a default gateway).</summary>
    public static Adapter Pick(string? configuredIp)
    {
        // Each NIC adds one tuple per IPv4 address, so a NIC with two addresses appears twice. The
        // list is built once and reused by both branches below.
        var all = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => (Nic: n, Ip: a.Address.ToString())))
            .ToList();

        // The MAC is written as lowercase hex pairs joined by colons, e.g. bytes 0A 1B give
        // "0a:1b". An empty physical address gives an empty string.
        Adapter Make(NetworkInterface n, string ip) => new(
            ip,
            string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(e => e.ToString("x2"))),
            n.Name);

        if (!string.IsNullOrWhiteSpace(configuredIp))
        {
            var hit = all.FirstOrDefault(x => x.Ip == configuredIp);
            // When nothing matches, hit is the default tuple and its Nic is null. The configured
            // IP is then returned unchanged, even though no adapter carries it.
            return hit.Nic is null ? new Adapter(configuredIp!, "00:00:00:00:00:00", "configured") : Make(hit.Nic, hit.Ip);
        }

        // Link-local 169.254.x addresses are dropped. OrderByDescending on a bool puts NICs with a
        // gateway first, and the stable sort keeps enumeration order among ties.
        var best = all
            .Where(x => !IsVirtual(x.Nic) && !x.Ip.StartsWith("169.254."))
            .OrderByDescending(x => x.Nic.GetIPProperties().GatewayAddresses.Count > 0)
            .FirstOrDefault();
        // If every address was virtual or link-local, the first unfiltered address is used before
        // falling back to loopback.
        if (best.Nic is null) best = all.FirstOrDefault();
        return best.Nic is null ? new Adapter("127.0.0.1", "00:00:00:00:00:00", "loopback") : Make(best.Nic, best.Ip);
    }

    /// <summary>Every up IPv4 address with its adapter name.</summary>
    public static List<(string Ip, string Label)> AllIPv4() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => (Ip: a.Address.ToString(), Label: n.Name)))
            .ToList();

    /// <summary>True when nothing is listening on this TCP port (bind succeeds then releases).</summary>
    public static bool IsTcpPortFree(int port)
    {
        try
        {
            // Binding on IPAddress.Any tests all interfaces at once. Stop releases the port
            // straight away, so another process can take it before the caller does.
            using var l = new TcpListener(IPAddress.Any, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Matching is by substring, so short hints such as "tap" or "tun" also match any longer name
    /// that contains them.
    /// </summary>
    private static readonly string[] VirtualHints =
        ["virtual", "hyper-v", "vmware", "vbox", "virtualbox", "vpn", "tap", "tun", "hamachi", "wsl", "docker", "loopback", "zerotier", "tailscale"];

    internal static bool IsVirtual(NetworkInterface n) =>
        VirtualHints.Any(h => n.Description.Contains(h, StringComparison.OrdinalIgnoreCase) ||
                              n.Name.Contains(h, StringComparison.OrdinalIgnoreCase));
}
