/*
 * Checks the app's rules directly on its classes, with no Host or UI thread. The constructor makes
 * a fresh temporary folder the app data folder, and xUnit builds a new instance per test, so each
 * test runs on its own folder. The tests cover how DeviceService stores, orders, marks and cleans
 * up rows, the snowflake id layout, both converters, how DeviceInfo reads discovery headers and
 * compares by URL, the URL MinimalWebViewPage loads, crash logging of unobserved task exceptions,
 * and the first ping with only loopback up.
 */
using System.Globalization;
using MauiApp1.Common;
using MauiApp1.Converters;
using MauiApp1.Model;
using MauiApp1.Services;
using Stubs;

namespace MauiApp1.Tests;

/// <summary>
/// The rules the jobs rest on, through the app's own classes.
/// </summary>
public class RuleTests
{
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public RuleTests() => AppDataFolder.Use(_folder);

    [Fact]
    public async Task DeviceServiceStoresOrdersMarksAndCleansUp()
    {
        var service = new DeviceService();
        var older = new DeviceInfo { CustomUrl = "http://127.0.0.21", addType = DeviceType.ManuallyAdded };
        var scanned = new DeviceInfo { CustomUrl = "http://127.0.0.22", addType = DeviceType.AutoScanned };
        var newer = new DeviceInfo { CustomUrl = "http://127.0.0.23", addType = DeviceType.ManuallyAdded };
        // Kept so the test can show that adding replaces the preset Id with a numeric snowflake
        // id.
        var guid = older.Id;
        foreach (var device in new[] { older, scanned, newer })
            await service.AddOrUpdateDeviceAsync(device);

        Assert.NotEqual(guid, older.Id);
        Assert.True(long.TryParse(older.Id, out _));
        // A first add is expected to give a UTC CreateTime and an EditTime equal to it.
        Assert.Equal((DateTimeKind.Utc, older.CreateTime), (older.CreateTime.Kind, older.EditTime));
        // Added as older, scanned, newer but listed as newer, older, scanned: manual devices
        // newest first, scanned ones after.
        Assert.Equal([newer.Id, older.Id, scanned.Id], (await service.GetAllDevicesAsync()).Select(d => d.Id));

        await service.UpdateLastOpenAsync(older.Id);
        // Only the opened device is expected to carry LastOpen 1.
        Assert.Equal([older.Id], (await service.GetAllDevicesAsync()).Where(d => d.LastOpen == 1).Select(d => d.Id));

        // Deleting an id that does not exist changes nothing and leaves the other rows readable.
        await service.DelDeviceAsync("0");
        Assert.Equal(3, (await service.GetAllDevicesAsync()).Count);
        Assert.Equal(newer.CustomUrl, (await service.GetDeviceAsync(newer.Id)).CustomUrl);

        await service.CleanUpOnExitAsync();
        // Cleanup on exit is expected to drop the scanned row and keep both manual ones in their
        // order.
        Assert.Equal([newer.Id, older.Id], (await service.GetAllDevicesAsync()).Select(d => d.Id));
    }

    [Fact]
    public void SnowflakeIdsIncreaseAndCarryTheirDatacenterAndWorker()
    {
        var generator = new SnowflakeIdGenerator(datacenterId: 3, workerId: 7);
        // 20000 ids cannot fit in one millisecond's 4096 sequence numbers, so the sequence wraps
        // and the generator has to wait for new milliseconds.
        var ids = Enumerable.Range(0, 20000).Select(_ => generator.Generate()).ToList();

        Assert.All(ids.Zip(ids.Skip(1)), pair => Assert.True(pair.First < pair.Second));
        // The datacenter starts at bit 17 (12 sequence plus 5 worker bits) and the worker at bit
        // 12, each masked by 31 to its 5 bits; with 3 and 7, every id must read back (3, 7).
        Assert.All(ids, id => Assert.Equal((3L, 7L), ((id >> 17) & 31, (id >> 12) & 31)));
    }

    [Fact]
    public void ConvertersPickTheImageAndTheDeleteButton()
    {
        var images = new Converters.ImageSourceConverter();
        var url = "http://127.0.0.3/static/images/device.png";

        var source = Assert.IsType<UriImageSource>(images.Convert(url, typeof(ImageSource), null!, CultureInfo.InvariantCulture));
        // The image URL is expected to gain a 14-digit t value and an rnd number.
        Assert.Matches(@"^http://127\.0\.0\.3/static/images/device\.png\?t=\d{14}&rnd=\d+$", source.Uri.ToString());
        // A value that is not a URL falls back to the file zwone.png.
        var fallback = Assert.IsType<FileImageSource>(images.Convert("Unknown Vendor", typeof(ImageSource), null!, CultureInfo.InvariantCulture));
        Assert.Equal("zwone.png", fallback.File);
        // ConvertBack gives the URI string back, query included.
        Assert.Equal(source.Uri.ToString(), images.ConvertBack(source, typeof(string), null!, CultureInfo.InvariantCulture));

        var visibility = new DeviceTypeToVisibilityConverter();
        Assert.Equal(true, visibility.Convert(DeviceType.ManuallyAdded, typeof(bool), null, CultureInfo.InvariantCulture));
        Assert.Equal(false, visibility.Convert(DeviceType.AutoScanned, typeof(bool), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void DeviceInfoReadsDiscoveryHeadersAndComparesByUrl()
    {
        var device = new DeviceInfo(new Dictionary<string, string>
        {
            ["X-Custom-Name"] = "Amp",
            ["X-Custom-URL"] = "http://127.0.0.20:8080/player",
            ["X-Custom-Info"] = "v2",
            ["X-deviceType"] = "Music Server",
            ["LOCATION"] = "http://127.0.0.20/device.html",
            ["USN"] = "uuid:amp"
        });
        Assert.Equal(("Amp", "http://127.0.0.20:8080/player", "v2", "Music Server", "http://127.0.0.20/device.html", "uuid:amp", "127.0.0.20"),
            (device.CustomName, device.CustomUrl, device.CustomInfo, device.DeviceType, device.Location, device.USN, device.RealIp));

        // With only X-Custom-URL, whose host is a name, these defaults are expected and a USN is
        // still filled in.
        var bare = new DeviceInfo(new Dictionary<string, string> { ["X-Custom-URL"] = "http://celdevice.local" });
        Assert.Equal(("Unknown Device", "", "Unknown", "", ""), (bare.CustomName, bare.CustomInfo, bare.DeviceType, bare.Location, bare.RealIp));
        Assert.NotEmpty(bare.USN);

        // Both a null and an empty header set are rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => new DeviceInfo((Dictionary<string, string>)null!));
        Assert.Throws<ArgumentException>(() => new DeviceInfo(new Dictionary<string, string>()));

        var comparer = new DeviceInfoComparer();
        // A device sharing only the CustomUrl counts as equal with an equal hash, so names and the
        // other header fields do not take part.
        var twin = new DeviceInfo { CustomUrl = device.CustomUrl };
        Assert.True(comparer.Equals(device, twin));
        Assert.Equal(comparer.GetHashCode(device), comparer.GetHashCode(twin));
        Assert.False(comparer.Equals(device, bare));
    }

    [Fact]
    public void MinimalWebViewPageAddsSchemeAndTicks()
    {
        Assert.Matches(@"^http://127\.0\.0\.3\?t=\d+$", LoadedUrl("127.0.0.3"));
        Assert.Matches(@"^http://127\.0\.0\.3/device\.html\?lang=en&t=\d+$", LoadedUrl("http://127.0.0.3/device.html?lang=en"));
    }

    [Fact]
    public void CrashHandlerLogsUnobservedTaskExceptions()
    {
        CrashHandler.Initialize();

        Fault();
        // Collecting and waiting for finalizers lets the unreachable faulted task be finalized,
        // which raises UnobservedTaskException for the handler to log.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // crash.log is read from the test's folder because AppDataDirectory was pointed there.
        Assert.Contains("unobserved fault", File.ReadAllText(Path.Combine(_folder, "crash.log")));
    }

    // Inside stubs/netns no network but loopback is up.
    [Fact]
    public void InitialPingFailsWithLoopbackAlone() => Assert.False(pingfun.PerformInitialPing());

    /// <summary>
    /// Builds the page and reads the Url of the WebView named webView.
    /// </summary>
    static string LoadedUrl(string url) =>
        ((UrlWebViewSource)new MinimalWebViewPage(url).FindByName<WebView>("webView").Source).Url;

    // Kept out of line so the faulted task is unreachable once it returns.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Fault() => Task.Run(() => throw new InvalidOperationException("unobserved fault")).ContinueWith(_ => { }).Wait();
}
