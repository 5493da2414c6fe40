/*
 * Decides whether a file-sharing host can be reached and whether the mesh VPN setup is ready for
 * it. CheckSetup runs the steps in order: it resolves the host, lists the local adapters once, and
 * picks the tunnel adapter. It then asks the OS which local address would route each resolved
 * address, and probes TCP port 445 only once a route exists. When a tunnel adapter is present, it
 * reads the VPN client's JSON status and prefs through its command-line tool. Check then combines
 * these results into Ready. The static stub delegates, when set, replace the live network, DNS and
 * process calls.
 */
namespace NasSync.Core.Nas;

public static class Tailscale
{
    /// <summary>
    /// When set, Adapters returns this delegate's result instead of querying the OS; the other stub
    /// fields likewise replace Resolve, SourceAddress, Reachable and RunTool.
    /// </summary>
    internal static Func<List<Adapter>>? AdaptersStub;

    internal static Func<string, List<string>>? ResolveStub;

    internal static Func<string, string?>? SourceStub;

    internal static Func<string, bool>? ReachableStub;

    internal static Func<string[], string?>? ToolStub;

    /// <summary>
    /// These are the prefixes IsTailnetAddress treats as tunnel addresses; one is IPv4 and one is
    /// IPv6, so Contains matches each candidate against only one of them.
    /// </summary>
    public static readonly string[] Ranges = ["100.64.0.0/10", "fd7a:115c:a1e0::/48"];

    /// <summary>
    /// Device.Shares skips these two default routes, so a peer that only advertises a default route
    /// never counts as sharing a specific address.
    /// </summary>
    private const string DefaultPrefix = "0.0.0.0/0";

    private const string DefaultPrefix6 = "::/0";

    /// <summary>
    /// Returns 4 or 16 bytes, or null when the text is not a literal address. Surrounding brackets
    /// and any '%' zone suffix are removed before parsing.
    /// </summary>
    public static byte[]? Bytes(string s)
    {
        string t = s.Trim().Trim('[', ']');
        int percent = t.IndexOf('%');
        if (percent >= 0)
        {
            t = t[..percent];
        }

        if (!System.Net.IPAddress.TryParse(t, out System.Net.IPAddress? a))
        {
            return null;
        }

        // IPAddress.TryParse also accepts shortened IPv4 forms such as "10.1" or a bare number, so
        // any IPv4 text without exactly three dots is rejected here. For the same reason an IPv6
        // result from text with no colon is rejected below.
        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && t.Count(c => c == '.') != 3)
        {
            return null;
        }

        return a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !t.Contains(':')
            ? null
            : a.GetAddressBytes();
    }

    public static bool IsAddress(string s)
    {
        return Bytes(s) is not null;
    }

    /// <summary>
    /// The prefix length is optional; without it the whole address must match. A length above 32 or
    /// 128, a sign, whitespace, or a mismatch between IPv4 and IPv6 gives false, and "/0" matches
    /// every address of the same family.
    /// </summary>
    public static bool Contains(string prefix, string ip)
    {
        string[] cut = prefix.Split('/', 2);
        byte[]? net = Bytes(cut[0]);
        if (net is null)
        {
            return false;
        }

        byte[]? candidate = Bytes(ip);
        if (candidate is null || net.Length != candidate.Length)
        {
            return false;
        }

        int bits = net.Length * 8;
        if (cut.Length == 2 &&
            !int.TryParse(
                cut[1],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out bits))
        {
            return false;
        }

        if (bits > net.Length * 8)
        {
            return false;
        }

        for (int i = 0, left = bits; i < net.Length && left > 0; i++)
        {
            int step = Math.Min(8, left);
            left -= step;
            byte mask = (byte)(0xFF << (8 - step));
            if ((net[i] & mask) != (candidate[i] & mask))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsTailnetAddress(string ip)
    {
        return Ranges.Any(r => Contains(r, ip));
    }

    /// <summary>
    /// Surrounding whitespace and dots are trimmed and the name is lowercased first, so
    /// "Nas.Example.TS.NET." still matches.
    /// </summary>
    public static bool IsTailnetName(string host)
    {
        string h = host.Trim().Trim('.').ToLowerInvariant();
        return h.EndsWith(".ts.net", StringComparison.Ordinal)
            || h.EndsWith(".beta.tailscale.net", StringComparison.Ordinal);
    }

    public static bool IsTailnetHost(string host)
    {
        return IsTailnetAddress(host) || IsTailnetName(host);
    }

    /// <summary>
    /// Only a dotted ".local" suffix counts, with any case; the bare name "local" does not match.
    /// </summary>
    public static bool IsHomeOnlyName(string host)
    {
        return host.Trim().Trim('.').EndsWith(".local", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPrivateAddress(string ip)
    {
        string[] ranges = ["10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16"];
        return ranges.Any(r => Contains(r, ip));
    }

    public static string? HomeNetwork(string ip)
    {
        byte[]? b = Bytes(ip);
        return b is not { Length: 4 } ? null : $"{b[0]}.{b[1]}.{b[2]}.0/24";
    }

    /// <summary>
    /// Produces one entry per IPv4 or IPv6 unicast address on each interface that is up, so one
    /// interface can appear several times. An interface is marked as tunnel when its name or
    /// description contains "Tailscale", in any case.
    /// </summary>
    public static List<Adapter> Adapters()
    {
        Func<List<Adapter>>? replaced = AdaptersStub;
        if (replaced is not null)
        {
            return replaced();
        }

        List<Adapter> list = [];
        try
        {
            foreach (System.Net.NetworkInformation.NetworkInterface nic in
                     System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    continue;
                }

                bool isTs = nic.Name.Contains("Tailscale", StringComparison.OrdinalIgnoreCase)
                    || nic.Description.Contains("Tailscale", StringComparison.OrdinalIgnoreCase);
                System.Net.NetworkInformation.IPInterfaceProperties props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                {
                    var family = ua.Address.AddressFamily;
                    if (family
                        is not (System.Net.Sockets.AddressFamily.InterNetwork
                            or System.Net.Sockets.AddressFamily.InterNetworkV6))
                    {
                        continue;
                    }

                    list.Add(new Adapter(nic.Name, Text(ua.Address), isTs));
                }
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
        }
        return list;
    }

    /// <summary>
    /// Maps IPv4-mapped IPv6 back to IPv4 and drops the scope suffix. Adapter addresses, resolved
    /// addresses and source addresses therefore share one text form, which WayToAddress compares
    /// with plain ==.
    /// </summary>
    public static string Text(System.Net.IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6)
        {
            a = a.MapToIPv4();
        }
        string s = a.ToString();
        int pct = s.IndexOf('%');
        return pct < 0 ? s : s[..pct];
    }

    /// <summary>
    /// Only adapters marked as tunnel whose address also lies in Ranges qualify. An IPv4 address is
    /// preferred, then the first IPv6 one; null means no tunnel is up.
    /// </summary>
    public static Adapter? Tunnel(IEnumerable<Adapter> list)
    {
        List<Adapter> many = list.Where(a => a.Tailscale && IsTailnetAddress(a.Address)).ToList();
        return many.FirstOrDefault(a => a.Address.Contains('.')) ?? many.FirstOrDefault();
    }

    public static Adapter? Tunnel()
    {
        return Tunnel(Adapters());
    }

    /// <summary>
    /// A literal address is returned unchanged without a lookup, and empty input gives an empty
    /// list. A lookup that is not finished within three seconds, or that fails, also gives an empty
    /// list, and WayTo reports that empty list as Unresolved.
    /// </summary>
    public static List<string> Resolve(string host)
    {
        Func<string, List<string>>? replaced = ResolveStub;
        if (replaced is not null)
        {
            return replaced(host);
        }

        string name = host.Trim().Trim('[', ']');
        if (IsAddress(name))
        {
            return [name];
        }

        if (name.Length == 0)
        {
            return [];
        }

        try
        {
            var task = System.Net.Dns.GetHostAddressesAsync(name);
            // Results are normalized by Text and deduplicated, keeping the order in which DNS
            // returned them; WayTo and CheckSetup try them in that order.
            return TaskWaits.WaitOrLetGo(task, TimeSpan.FromSeconds(3))
                ? task.Result.Select(Text).Distinct().ToList()
                : [];
        }
        catch (Exception ex)
            when (ex is AggregateException
                      or System.Net.Sockets.SocketException
                      or ArgumentException)
        {
            return [];
        }
    }

    /// <summary>
    /// Finds the local address the OS would use to send to ip. Connecting a UDP socket sends no
    /// packet; it only fixes the route and the local endpoint. Null means the text is not an
    /// address or no route exists.
    /// </summary>
    public static string? SourceAddress(string ip)
    {
        Func<string, string?>? replaced = SourceStub;
        if (replaced is not null)
        {
            return replaced(ip);
        }

        if (!System.Net.IPAddress.TryParse(ip.Trim().Trim('[', ']'), out System.Net.IPAddress? target))
        {
            return null;
        }

        try
        {
            using var socket = new System.Net.Sockets.Socket(
                target.AddressFamily,
                System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp);
            socket.Connect(new System.Net.IPEndPoint(target, 445));
            return socket.LocalEndPoint is System.Net.IPEndPoint e ? Text(e.Address) : null;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return null;
        }
    }

    /// <summary>
    /// Precedence makes tun equal to hit's Tailscale flag when the source matches an adapter, and
    /// otherwise to whether the source equals the tunnel adapter's address. Tailscale also needs
    /// the source to lie in Ranges; when no adapter matched, the name falls back to "Tailscale" or
    /// to an empty string.
    /// </summary>
    public static Way WayToAddress(string ip, IReadOnlyList<Adapter> list)
    {
        string? src = SourceAddress(ip);
        if (src is null)
        {
            return new Way(WayKind.NoRoute);
        }

        Adapter? hit = list.FirstOrDefault(a => a.Address == src);
        bool tun = hit?.Tailscale ?? Tunnel(list)?.Address == src;
        return IsTailnetAddress(src) && tun ? new Way(WayKind.Tailscale, hit?.Name ?? "Tailscale") : new Way(WayKind.Network, hit?.Name ?? "");
    }

    /// <summary>
    /// Returns the first resolved address that has any route, so an unroutable first address does
    /// not hide a routable second one. Unresolved means DNS gave nothing, and NoRoute means no
    /// address could be routed.
    /// </summary>
    public static Way WayTo(string host)
    {
        List<string> ips = Resolve(host);
        if (ips.Count == 0)
        {
            return new Way(WayKind.Unresolved);
        }

        List<Adapter> list = Adapters();
        foreach (string ip in ips)
        {
            Way w = WayToAddress(ip, list);
            if (w.Kind != WayKind.NoRoute)
            {
                return w;
            }
        }

        return new Way(WayKind.NoRoute);
    }

    /// <summary>
    /// Succeeds only if a TCP connection to port 445 completes within three seconds. The client is
    /// disposed on return, so the probe closes the connection it opened.
    /// </summary>
    public static bool Reachable(string host)
    {
        Func<string, bool>? replaced = ReachableStub;
        if (replaced is not null)
        {
            return replaced(host);
        }

        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            return TaskWaits.WaitOrLetGo(tcp.ConnectAsync(host, 445), TimeSpan.FromSeconds(3))
                && tcp.Connected;
        }
        catch (Exception ex)
            when (ex is System.Net.Sockets.SocketException
                      or AggregateException
                      or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Holds the parts of the VPN client's status JSON that this code uses; ParseStatus builds it,
    /// with Peers already sorted by NameOrder on Label.
    /// </summary>
    public sealed class Status
    {
        public string State { get; init; } = "";

        public Device? Me { get; init; }

        public List<Device> Peers { get; init; } = [];

        public bool MagicDns { get; init; }

        public bool Running
        {
            get { return State == "Running"; }
        }

        /// <summary>
        /// Picks the peer whose advertised routes, other than default routes, cover ip. Online
        /// peers are preferred; otherwise the first match in label order is returned, and null
        /// means no peer covers ip.
        /// </summary>
        public Device? Sharer(string ip)
        {
            List<Device> shares = Peers.Where(p => p.Shares(ip)).ToList();
            return shares.FirstOrDefault(p => p.Online) ?? shares.FirstOrDefault();
        }

        /// <summary>
        /// Uses the DNS name when MagicDNS is on and the name is not empty; otherwise it uses the
        /// first IPv4 address, then the name, which may be empty.
        /// </summary>
        public string Address(Device d)
        {
            return MagicDns && d.Name.Length > 0 ? d.Name : (d.IPv4 ?? d.Name);
        }
    }

    /// <summary>
    /// Returns null for invalid JSON, a non-object root, or a missing or empty BackendState, so a
    /// non-null result always has a State. Peer values that are not objects are skipped, and
    /// MagicDns is true only for a literal JSON true.
    /// </summary>
    public static Status? ParseStatus(string text)
    {
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(text);
            System.Text.Json.JsonElement root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }
            string? state = Str(root, "BackendState");
            if (state is not { Length: > 0 })
            {
                return null;
            }
            var peers = new List<Device>();
            if (root.TryGetProperty("Peer", out System.Text.Json.JsonElement p)
                && p.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (System.Text.Json.JsonProperty kv in p.EnumerateObject())
                {
                    if (kv.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        peers.Add(ReadDevice(kv.Value));
                    }
                }
            }
            peers.Sort((a, b) => NameOrder(a.Label, b.Label));
            bool magic = root.TryGetProperty("CurrentTailnet", out System.Text.Json.JsonElement ct)
                && ct.ValueKind == System.Text.Json.JsonValueKind.Object
                && ct.TryGetProperty("MagicDNSEnabled", out System.Text.Json.JsonElement magicDns)
                && magicDns.ValueKind == System.Text.Json.JsonValueKind.True;
            return new Status
            {
                State = state,
                Me = root.TryGetProperty("Self", out System.Text.Json.JsonElement s)
                    && s.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? ReadDevice(s)
                    : null,
                Peers = peers,
                MagicDns = magic,
            };
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Three states: true or false when RouteAll is a JSON boolean, and null when the text is not
    /// JSON, the field is missing, or it has another type.
    /// </summary>
    public static bool? ParseRouteAll(string text)
    {
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("RouteAll", out System.Text.Json.JsonElement v)
                && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            {
                return v.GetBoolean();
            }

            return null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string? Str(System.Text.Json.JsonElement e, string name)
    {
        return e.TryGetProperty(name, out System.Text.Json.JsonElement v)
            && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()
            : null;
    }

    /// <summary>
    /// Missing or non-array fields give an empty list, and non-string items are dropped, so the
    /// null-forgiving GetString cannot see a non-string.
    /// </summary>
    private static List<string> Strings(System.Text.Json.JsonElement e, string name)
    {
        return e.TryGetProperty(name, out System.Text.Json.JsonElement v)
            && v.ValueKind == System.Text.Json.JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
                .Select(x => x.GetString()!).ToList()
            : (List<string>)[];
    }

    /// <summary>
    /// Missing string fields become empty strings, and Online is true only for a literal JSON true.
    /// </summary>
    private static Device ReadDevice(System.Text.Json.JsonElement e)
    {
        return new Device(
            Str(e, "HostName") ?? "",
            Str(e, "DNSName") ?? "",
            Str(e, "OS") ?? "",
            Strings(e, "TailscaleIPs"),
            Strings(e, "PrimaryRoutes"),
            e.TryGetProperty("Online", out System.Text.Json.JsonElement o) && o.ValueKind == System.Text.Json.JsonValueKind.True);
    }

    /// <summary>
    /// Natural order: runs of digits compare by value, and other characters compare one at a time,
    /// ignoring case. For "nas2" against "nas10", "nas" is equal, then "2" and "10" have lengths 1
    /// and 2, so nas2 comes first.
    /// </summary>
    public static int NameOrder(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int s = i, t = j;
                while (i < a.Length && char.IsAsciiDigit(a[i]))
                {
                    i++;
                }
                while (j < b.Length && char.IsAsciiDigit(b[j]))
                {
                    j++;
                }
                // Leading zeros are dropped, so "07" and "7" compare equal and the scan goes on.
                // After that, a longer run means a larger number, and runs of equal length compare
                // by their digits.
                string an = a[s..i].TrimStart('0');
                string bn = b[t..j].TrimStart('0');
                int c = an.Length == bn.Length ? string.CompareOrdinal(an, bn) : an.Length.CompareTo(bn.Length);
                if (c != 0)
                {
                    return c;
                }
            }
            else
            {
                int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (c != 0)
                {
                    return c;
                }
                i++;
                j++;
            }
        }
        // When one string is a prefix of the other, the one with fewer characters left sorts
        // first.
        return (a.Length - i).CompareTo(b.Length - j);
    }

    public sealed record Device(string HostName, string DnsName, string Os, IReadOnlyList<string> Addresses, IReadOnlyList<string> Routes, bool Online)
    {
        public string Name
        {
            get { return DnsName.TrimEnd('.'); }
        }

        public string Label
        {
            // The first label of the DNS name, such as "nas" from "nas.example.ts.net", or
            // HostName when there is no DNS name.
            get { return Name.Length > 0 ? Name.Split('.')[0] : HostName; }
        }

        public string? IPv4
        {
            get { return Addresses.FirstOrDefault(a => a.Contains('.')); }
        }

        public bool Shares(string ip)
        {
            return Routes.Any(r => r != DefaultPrefix && r != DefaultPrefix6 && Contains(r, ip));
        }
    }

    /// <summary>
    /// Looks in the Program Files folder and then in the ProgramW6432 folder, which in a 32-bit
    /// process still names the 64-bit folder. Null means the tool was found in neither.
    /// </summary>
    public static string? ToolPath()
    {
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetEnvironmentVariable("ProgramW6432") })
        {
            if (string.IsNullOrEmpty(root))
            {
                continue;
            }

            string exe = System.IO.Path.Combine(root, "Tailscale", "tailscale.exe");
            if (System.IO.File.Exists(exe))
            {
                return exe;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the tool's standard output only when it exits with code 0 within six seconds. A
    /// missing tool, a failed start, a timeout or a non-zero exit gives null.
    /// </summary>
    public static string? RunTool(params string[] args)
    {
        Func<string[], string?>? replaced = ToolStub;
        if (replaced is not null)
        {
            return replaced(args);
        }

        string? exe = ToolPath();
        if (exe is null)
        {
            return null;
        }

        // Arguments go through ArgumentList, so each one reaches the tool unchanged without hand
        // quoting.
        var start = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        foreach (string a in args)
        {
            start.ArgumentList.Add(a);
        }
        try
        {
            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(start);
            if (process is null)
            {
                return null;
            }

            // Closing input at once means the tool sees end of input instead of waiting for an
            // answer.
            process.StandardInput.Close();
            // Read both streams as they arrive. Waiting for the exit first fills the pipe
            // and stops the tool, and one left unread keeps the reader standing until the
            // timeout kills it.
            var output = process.StandardOutput.ReadToEndAsync();
            var _ = process.StandardError.ReadToEndAsync();
            // The tool may stop answering with no output, so it gets a time limit.
            if (!process.WaitForExit(TimeSpan.FromSeconds(6)))
            {
                try
                {
                    // Killing can fail when the process has just exited or cannot be opened;
                    // either way the call still returns null.
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception ex)
                    when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                }
                return null;
            }

            // WaitForExit(timeout) accepts the exit notification
            // but the redirected output can still be draining. The no-timeout
            // overload blocks until the capture pipe closes and the streams are
            // flushed, so the captured text is complete before we read it.
            process.WaitForExit();
            return process.ExitCode == 0 ? output.Result : null;
        }
        catch (Exception ex)
            when (ex
                      is System.ComponentModel.Win32Exception
                      or System.IO.IOException
                      or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Collects the results of one CheckSetup run. Reachable and RouteAll stay null when their step
    /// was skipped or failed, and Status stays null when the tool was not asked or gave nothing
    /// usable.
    /// </summary>
    public sealed class Check
    {
        public string Host { get; init; } = "";

        public List<string> Addresses { get; set; } = [];

        public Way Way { get; set; } = new Way(WayKind.Unresolved);

        public Adapter? Tunnel { get; set; }

        public bool? Reachable { get; set; }

        public Status? Status { get; set; }

        public bool? RouteAll { get; set; }

        /// <summary>
        /// Counts as connected when a tunnel adapter exists or the client reports Running, so
        /// either source of evidence is enough.
        /// </summary>
        public bool Connected
        {
            get { return Tunnel is not null || Status?.Running == true; }
        }

        public bool HomeOnlyName
        {
            get { return IsHomeOnlyName(Host); }
        }

        public bool TailnetHost
        {
            get { return IsTailnetHost(Host) || Addresses.Any(IsTailnetAddress); }
        }

        /// <summary>
        /// Uses the host itself when it is an IPv4 literal, and otherwise the first resolved IPv4
        /// address; Sharer needs this because peer routes are matched against it.
        /// </summary>
        public string? IPv4
        {
            get { return IsAddress(Host) && Host.Contains('.') ? Host : Addresses.FirstOrDefault(a => a.Contains('.')); }
        }

        public Device? Sharer
        {
            get
            {
                string? ip = IPv4;
                return ip is null ? null : Status?.Sharer(ip);
            }
        }

        // Routing alone is not enough to call the NAS ready: a target routed through the
        // tunnel that failed the reachability check is not ready.
        public bool Ready
        {
            get
            {
                // A ".local" name is never ready, even when it resolved and routed.
                if (HomeOnlyName)
                {
                    return false;
                }

                if (Way.ViaTailscale)
                {
                    bool? reachable = Reachable;
                    // A probe that never ran (null) is still accepted here; only an explicit false
                    // blocks readiness.
                    return reachable != false;
                }

                // A tunnel host or address whose route did not go through the tunnel only needs
                // the client to be connected.
                if (TailnetHost)
                {
                    return Connected;
                }

                // Any other host is ready only when the client is connected, RouteAll is true, and
                // an online peer advertises a route covering its IPv4 address. A host that routes
                // over the plain network fails this when the tool was not asked.
                return Connected && RouteAll == true && Sharer?.Online == true;
            }
        }
    }

    /// <summary>
    /// The same adapter list is used for the tunnel choice and for every route check, so they agree
    /// with each other. The port probe takes the host name rather than the routed address, and
    /// prefs are read only after a status parsed. With askTool false, or with no tunnel adapter,
    /// the tool is never run.
    /// </summary>
    public static Check CheckSetup(string host, bool askTool = true)
    {
        var c = new Check
        {
            Host = host,
            Addresses = Resolve(host),
        };
        List<Adapter> adapters = Adapters();
        c.Tunnel = Tunnel(adapters);
        if (c.Addresses.Count == 0)
        {
            c.Way = new Way(WayKind.Unresolved);
        }
        else
        {
            c.Way = new Way(WayKind.NoRoute);
            foreach (string ip in c.Addresses)
            {
                Way w = WayToAddress(ip, adapters);
                if (w.Kind != WayKind.NoRoute)
                {
                    c.Way = w;
                    break;
                }
            }

            if (c.Way.Kind != WayKind.NoRoute)
            {
                c.Reachable = Reachable(host);
            }
        }
        if (askTool && c.Tunnel is not null)
        {
            string? st = RunTool("status", "--json");
            c.Status = st is null ? null : ParseStatus(st);
            if (c.Status is not null)
            {
                string? prefs = RunTool("debug", "prefs");
                c.RouteAll = prefs is null ? null : ParseRouteAll(prefs);
            }
        }
        return c;
    }

    /// <summary>
    /// Adapter defaults to an empty string, which is the value for ways that have no interface
    /// name.
    /// </summary>
    public readonly record struct Way(WayKind Kind, string Adapter = "")
    {
        public bool ViaTailscale
        {
            get { return Kind == WayKind.Tailscale; }
        }
    }

    public sealed record Adapter(string Name, string Address, bool Tailscale);

    /// <summary>
    /// Unresolved means no addresses, NoRoute means no local source address for any of them, and
    /// Network and Tailscale tell whether the chosen source belongs to the tunnel.
    /// </summary>
    public enum WayKind
    {
        Unresolved,
        NoRoute,
        Network,
        Tailscale,
    }
}
