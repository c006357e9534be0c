using System.Text.RegularExpressions;
using MauiApp1.Model;
using MauiApp1.Services;
using Stubs;

namespace MauiApp1.Tests;

/// <summary>
/// One test a job, through the Host stand-in with two CelDevice stand-ins on the loopback
/// (run inside stubs/netns).
/// </summary>
public sealed class JobTests : IDisposable
{
    readonly CelDevice _kitchen = new("127.0.0.3", "Kitchen Amp");
    readonly CelDevice _bedroom = new("127.0.0.4", "Bedroom DAC");
    readonly Host _host = new(Directory.CreateTempSubdirectory().FullName);

    public void Dispose()
    {
        _host.Dispose();
        _kitchen.Dispose();
        _bedroom.Dispose();
    }

    [Fact]
    public async Task ScanListsCelDevicesByNameAfterStoredOnes()
    {
        // Stored directly through a separate DeviceService, marked ManuallyAdded so its row gets
        // the delete button.
        await new DeviceService().AddOrUpdateDeviceAsync(new DeviceInfo { CustomName = "Stored", CustomUrl = "http://127.0.0.9", addType = DeviceType.ManuallyAdded });

        var devices = WaitFor(() => Devices().Count == 3);

        // Expected order: the stored device first, then scanned ones by name, so Bedroom DAC
        // precedes Kitchen Amp although Kitchen Amp was started first.
        Assert.Equal(["Stored", "Bedroom DAC", "Kitchen Amp"], devices.Select(d => d.CustomName));
        Assert.Equal([DeviceType.ManuallyAdded, DeviceType.AutoScanned, DeviceType.AutoScanned], devices.Select(d => d.addType));
        // Exactly one chahao.png, the image tapped to delete a device, since only the manually
        // added row shows it.
        Assert.Single(Regex.Matches(_host.Screen(), "chahao.png"));
    }

    [Fact]
    public void AddByIpChecksTheEntryAndStoresTheDevice()
    {
        using var box = new CelDevice("127.0.0.5", "Manual Box");
        // jiahao.png opens ManualEntryPopup; Save on the empty entry must alert and leave the
        // popup open.
        Tap("jiahao.png");
        Tap("Save");
        Assert.Equal(["ALERT IP address cannot be empty: IP address cannot be empty [OK]"], _host.Alerts);
        Assert.IsType<ManualEntryPopup>(_host.CurrentPage);

        // Three parts instead of four, so the format check is expected to reject it.
        Type("1.2.3");
        Tap("Save");
        Assert.Equal("ALERT Invalid IP address format: Invalid IP address format [OK]", _host.Alerts.Last());

        // The spaces around the address are expected to be trimmed, and a valid address closes the
        // popup.
        Type(" 127.0.0.5 ");
        Tap("Save");
        Assert.IsType<MainPage>(_host.CurrentPage);
        var stored = Assert.Single(WaitFor(StoredBox, found => found.Count > 0));
        Assert.Equal(("Manual Box", DeviceType.ManuallyAdded), (stored.CustomName, stored.addType));
        WaitFor(() => Devices().Any(d => d.Id == stored.Id && d.CustomName == "Manual Box"));
        Assert.Contains("chahao.png", _host.Screen());

        // Adding it again, with a scheme, updates the same row.
        Tap("jiahao.png");
        Type("http://127.0.0.5");
        Tap("Save");
        // The wait also ends on a second row, not only on a newer EditTime, so a duplicate fails
        // Assert.Single instead of timing out.
        var again = Assert.Single(WaitFor(StoredBox, found => found.Count != 1 || found[0].EditTime > stored.EditTime));
        Assert.Equal(stored.Id, again.Id);
    }

    [Fact]
    public async Task DeleteRemovesAManualDeviceForGood()
    {
        await new DeviceService().AddOrUpdateDeviceAsync(new DeviceInfo { CustomName = "Old", CustomUrl = "http://127.0.0.9", addType = DeviceType.ManuallyAdded });
        WaitFor(() => Devices().Any(d => d.CustomName == "Old"));
        // The next scan's 2 s window starts 3 to 5 s after the list was updated: delete inside it.
        Thread.Sleep(4500);

        Tap("chahao.png");

        WaitFor(() => !Devices().Any(d => d.CustomName == "Old"));
        // Nothing is expected left in the store, which also shows that scanned devices are not
        // written to it.
        Assert.Empty(await Stored());
        // Two more scans in turn must not bring the deleted device back.
        for (int scan = 0; scan < 2; scan++)
        {
            // Each scan lists new objects for the devices it found.
            var kitchen = WaitFor(Devices, list => list.Any(d => d.CustomName == "Kitchen Amp")).First(d => d.CustomName == "Kitchen Amp");
            // A list without that very object means a later scan has rebuilt the list.
            var next = WaitFor(Devices, list => list.Any(d => d.CustomName == "Kitchen Amp") && !list.Contains(kitchen));
            Assert.DoesNotContain(next, d => d.CustomName == "Old");
        }
    }

    [Fact]
    public void OpenShowsTheDevicePageAndBackScansAgain()
    {
        WaitFor(() => Devices().Count == 2);

        Tap("Kitchen Amp");

        // The device page is expected on the navigation stack rather than as a modal, as the next
        // assertion checks.
        var page = Assert.IsType<WebViewPage>(WaitFor(() => _host.CurrentPage, page => page is WebViewPage));
        Assert.Same(page, ((NavigationPage)_host.Window.Page!).CurrentPage);
        Assert.Matches(@"web http://127\.0\.0\.3\?t=\d+ 200 ""Kitchen Amp""", _host.Screen());

        // Started while the device page is open, so it can only be listed by a scan that runs
        // after going back.
        using var den = new CelDevice("127.0.0.6", "Den Player");
        Tap("back.png");

        WaitFor(() => _host.CurrentPage, page => page is MainPage);
        WaitFor(() => Devices().Any(d => d.CustomName == "Den Player"));
    }

    /// <summary>
    /// ToList copies the list on the UI thread, so the caller holds a snapshot that later updates
    /// do not change.
    /// </summary>
    List<DeviceInfo> Devices() => _host.Invoke(() => ((MainPage)((NavigationPage)_host.Window.Page!).RootPage).DeviceList.ToList());

    static Task<List<DeviceInfo>> Stored() => new DeviceService().GetAllDevicesAsync();

    static List<DeviceInfo> StoredBox() => Stored().Result.Where(d => d.CustomUrl == "http://127.0.0.5").ToList();

    // Taps the first target on the screen whose line, or card, holds the text.
    void Tap(string text)
    {
        var screen = _host.Screen();
        // The last [n] before the first match is the nearest target printed above the text, and a
        // card's line comes before its labels; with "[1] button jiahao.png", "[2] card", "
        // Kitchen Amp", Tap("Kitchen Amp") runs tap 2.
        var at = screen.IndexOf(text);
        Assert.True(at >= 0, screen);
        _host.Run($"tap {Regex.Matches(screen[..at], @"\[(\d+)\]").Last().Groups[1].Value}");
    }

    /// <summary>
    /// Always fills the first entry the screen shows.
    /// </summary>
    void Type(string text) => _host.Run($"type {Regex.Match(_host.Screen(), @"\[(\d+)\] entry").Groups[1].Value} {text}");

    static T WaitFor<T>(Func<T> read, Func<T, bool> done)
    {
        // A read that passes is returned even past the deadline; the timeout fails only after a
        // failed check, and reads repeat every 100 ms.
        var end = DateTime.Now.AddSeconds(30);
        while (true)
        {
            var value = read();
            if (done(value)) return value;
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Waits on a condition and returns the device list read in the same round it held.
    /// </summary>
    List<DeviceInfo> WaitFor(Func<bool> done) => WaitFor(Devices, _ => done());
}
