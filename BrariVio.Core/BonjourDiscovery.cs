/*
 * Repeatedly browses the LAN over multicast DNS for services of BonjourPacket.ServiceType and
 * reports resolved peers through a callback. Each round runs one BrowseAsync per qualifying local
 * address at the same time, then pauses three seconds. Each browse owns its socket and record
 * cache for two seconds. It sends a PTR query and follows the answers with ANY queries for
 * instances and A queries for hosts. BonjourPacket builds the queries and validates the replies.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVio.Core;

/// <summary>Bounded LAN-only mDNS/DNS-SD discovery for opted-in BrariVio peers.</summary>
internal static class BonjourDiscovery
{
    /// <summary>
    /// Runs until stop is cancelled. Socket, network-information and invalid-operation failures are
    /// reported as bonjour_discovery and retried after three seconds; other exception types
    /// propagate to the caller.
    /// </summary>
    public static async Task RunAsync(Action<NearbyDevice> found, Action<string, Exception> error, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Only adapters that are up and are Ethernet or Wi-Fi count, and only addresses
                // that TrustedPhone.IsPrivate accepts, at most eight. Socket errors that
                // BrowseAsync throws before its try block, such as binding, surface here through
                // Task.WhenAll.
                await Task.WhenAll(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(a => a.OperationalStatus == OperationalStatus.Up &&
                        (a.NetworkInterfaceType == NetworkInterfaceType.Ethernet || a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                    .SelectMany(a => a.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                    .Where(TrustedPhone.IsPrivate).Distinct().Take(8).ToArray()
                    .Select(a => BrowseAsync(a, found, error, stop)));
                await Task.Delay(TimeSpan.FromSeconds(3), stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception failure) when (failure is SocketException or NetworkInformationException or InvalidOperationException)
            {
                error("bonjour_discovery", failure);
                try { await Task.Delay(TimeSpan.FromSeconds(3), stop); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            }
        }
    }

    private static async Task BrowseAsync(IPAddress address, Action<NearbyDevice> found, Action<string, Exception> error, CancellationToken stop)
    {
        // Ends the browse after two seconds or when stop fires. ReceiveAsync then throws
        // OperationCanceledException, which the deadline catch turns into a normal return.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        using var socket = new UdpClient(new IPEndPoint(address, 0));
        socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
        socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);

        // A reply is accepted only when its id is one this browse sent. queried keys on name and
        // type, so each question goes out once, with at most 32 per browse.
        var pending = new HashSet<ushort>();
        var queried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var records = new List<BonjourPacket.Record>();

        async Task Query(string name, ushort type)
        {
            if (queried.Count >= 32 || !queried.Add($"{name}:{type}"))
                return;
            ushort id;
            // Ids run from 1 to 65535 because BonjourPacket rejects zero, and a repeated draw is
            // retried.
            do { id = (ushort)RandomNumberGenerator.GetInt32(1, 65_536); } while (!pending.Add(id));
            await socket.SendAsync(BonjourPacket.Query(id, name, type), new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353), deadline.Token);
        }

        try
        {
            await Query(BonjourPacket.ServiceType, 12);
            while (true)
            {
                var packet = await socket.ReceiveAsync(deadline.Token);
                if (packet.RemoteEndPoint.Port != 5353 || !TrustedPhone.IsPrivate(packet.RemoteEndPoint.Address) || packet.Buffer.Length < 12)
                    continue;
                var id = BinaryPrimitives.ReadUInt16BigEndian(packet.Buffer);
                if (!pending.Contains(id))
                    continue;
                try
                {
                    foreach (var record in BonjourPacket.Read(packet.Buffer, id))
                    {
                        // Name, type and target key the cache, so a newer answer replaces the
                        // older one. A and TXT records have no target, so only the latest one per
                        // name survives. A zero TTL only removes.
                        records.RemoveAll(r => r.Name.Equals(record.Name, StringComparison.OrdinalIgnoreCase) && r.Type == record.Type && r.Target == record.Target);
                        if (record.Ttl > 0 && records.Count < 128)
                            records.Add(record);
                    }
                    // Devices scans the whole cache, so earlier peers are reported again after
                    // every accepted packet.
                    foreach (var device in BonjourPacket.Devices(records))
                        found(device);
                    // Service PTRs lead to ANY queries for each instance's SRV and TXT records.
                    // SRV targets ending in .local lead to A queries.
                    foreach (var pointer in records.Where(r => r.Type == 12 && r.Name.Equals(BonjourPacket.ServiceType, StringComparison.OrdinalIgnoreCase)).ToArray())
                        if (pointer.Target?.EndsWith($".{BonjourPacket.ServiceType}", StringComparison.OrdinalIgnoreCase) == true)
                            await Query(pointer.Target, 255);
                    foreach (var srv in records.Where(r => r.Type == 33).ToArray())
                        if (srv.Target?.EndsWith(".local", StringComparison.OrdinalIgnoreCase) == true)
                            await Query(srv.Target, 1);
                }
                catch (Exception failure) when (failure is InvalidDataException or DecoderFallbackException or FormatException)
                {
                    Trace.TraceInformation("Invalid Bonjour announcement: {0}", failure.GetType().Name);
                }
            }
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested) { return; }
        catch (SocketException interfaceFailure)
        {
            // Laptops routinely expose link-local virtual adapters whose multicast
            // joins fail. Ignore only this adapter; do not discard healthy links.
            if (!stop.IsCancellationRequested)
                error("bonjour_interface", interfaceFailure);
            return;
        }
    }
}
