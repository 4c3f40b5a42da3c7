/*
 * Runs discovery and pairing against the Phone fixture, which each test starts with flags and
 * reads back through Id, Pin and Next. Start wires a NearbyNetwork to a temporary trust store and
 * a Confirm callback that decides each pairing prompt. FindAsync waits until the fixture appears
 * in the device list. The pairing tests prove each saved trust entry by opening a tunnel session
 * with it.
 */
using BrariVio.Core;

namespace BrariVio.Tests;

public sealed class DiscoveryTests
{
    private static async Task<NearbyDevice> FindAsync(NearbyNetwork nearby, Phone phone)
    {
        // Polls every 100 ms for at most 150 tries, about 15 seconds, before giving up.
        for (var waited = 0; waited < 150; waited++)
        {
            if (nearby.Devices.FirstOrDefault(d => d.Id == phone.Id) is { } device) return device;
            await Task.Delay(100);
        }
        throw new TimeoutException("the phone was not listed");
    }

    private static NearbyNetwork Start(NearbyTrustStore store, Func<NearbyDevice, string, Task<bool>> confirm)
    {
        // Confirm receives the device and the confirmation code and returns whether to approve.
        var nearby = new NearbyNetwork(store, () => (false, false), (_, _) => { }) { Confirm = confirm };
        nearby.Start();
        return nearby;
    }

    [Fact]
    public async Task ListsTheSharingPhoneFromAnnouncements()
    {
        // The phone runs with --no-mdns, yet it must still be listed with its name, host and pin.
        using var phone = new Phone("--no-mdns");
        using var store = new NearbyTrustStore(Directory.CreateTempSubdirectory().FullName);
        await using var nearby = Start(store, (_, _) => Task.FromResult(false));
        var device = await FindAsync(nearby, phone);
        Assert.True(device.CanShareMobile && device.Sharing);
        Assert.Equal(("Stand-in Pixel", "10.77.0.2", phone.Pin), (device.Name, device.Host, device.Pin));
    }

    [Fact]
    public async Task BonjourBrowseAloneFindsThePhone()
    {
        using var phone = new Phone();
        // Continuations run asynchronously, so completing the task from the browse callback does
        // not run the test body inside that callback.
        var found = new TaskCompletionSource<NearbyDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var stop = new CancellationTokenSource();
        var browse = BonjourDiscovery.RunAsync(device => { if (device.Id == phone.Id) found.TrySetResult(device); }, (name, failure) => errors.Enqueue($"{name}: {failure.Message}"), stop.Token);
        var device = await found.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Cancelling and awaiting the browse lets it finish before errors is checked for being
        // empty.
        stop.Cancel();
        await browse;
        Assert.Empty(errors);
        Assert.True(device.CanShareMobile && device.Sharing);
        Assert.Equal(("Stand-in Pixel", "10.77.0.2", phone.Pin), (device.Name, device.Host, device.Pin));
    }

    [Fact]
    public async Task PairingConfirmedOnBothSidesSavesATokenThePhoneAccepts()
    {
        using var phone = new Phone("--no-mdns");
        using var store = new NearbyTrustStore(Directory.CreateTempSubdirectory().FullName);
        string? shown = null;
        await using var nearby = Start(store, (_, code) => { shown = code; return Task.FromResult(true); });
        var trust = await nearby.PairAsync(await FindAsync(nearby, phone), default);
        // The code shown locally must equal the one the phone reports on its CODE line.
        Assert.Equal("CODE " + shown, phone.Next("CODE"));
        Assert.Equal(trust, Assert.Single(store.Peers()));
        // The saved host, token and pin must open a session over Wi-Fi.
        var client = new TunnelClient(new ConnectionOptions { Transport = ConnectionTransport.Wifi, Host = trust.Host, Token = trust.Token, CertificateFingerprint = trust.Pin }, null);
        await client.OpenSessionAsync(default);
        Assert.StartsWith("SESSION ", phone.Next("SESSION"));
    }

    [Fact]
    public async Task DeclinedPairingThrowsAndSavesNothing()
    {
        using var phone = new Phone("--no-mdns");
        using var store = new NearbyTrustStore(Directory.CreateTempSubdirectory().FullName);
        await using var nearby = Start(store, (_, _) => Task.FromResult(false));
        var declined = await Assert.ThrowsAsync<IOException>(() => nearby.PairAsync(FindAsync(nearby, phone).Result, default));
        Assert.Equal("Cihaz isteği onaylanmadı.", declined.Message);
        // The phone must see the decline, and the store must stay empty.
        Assert.StartsWith("DECLINED ", phone.Next("DECLINED"));
        Assert.Empty(store.Peers());
    }

    [Fact]
    public async Task PhoneAskingToPairReachesConfirmWithItsCode()
    {
        using var store = new NearbyTrustStore(Directory.CreateTempSubdirectory().FullName);
        var asked = new TaskCompletionSource<(NearbyDevice, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var nearby = Start(store, (peer, code) => { asked.TrySetResult((peer, code)); return Task.FromResult(true); });
        // The phone starts after NearbyNetwork and itself asks to pair with 10.77.0.1.
        using var phone = new Phone("--no-mdns", "--pair-with", "10.77.0.1");
        var (peer, code) = await asked.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("CODE " + code, phone.Next("CODE"));
        Assert.Equal(("Stand-in Pixel", "Android", true), (peer.Name, peer.Platform, peer.CanShareMobile));
        // The phone must report pairing with this store's Id.
        Assert.Equal("PAIRED " + store.Id, phone.Next("PAIRED"));
        var trust = Assert.Single(store.Peers());
        var client = new TunnelClient(new ConnectionOptions { Transport = ConnectionTransport.Wifi, Host = trust.Host, Token = trust.Token, CertificateFingerprint = phone.Pin }, null);
        await client.OpenSessionAsync(default);
    }
}
