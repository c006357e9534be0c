/*
 * Builds the app through MauiProgram with no platform and checks the wiring: the IApplication is
 * App, its window holds a NavigationPage with MainPage current, IDeviceService resolves to
 * DeviceService, and WebView maps to CustomWebViewHandler.
 */
using MauiApp1.Services;

// MAUI keeps Application.Current, the dispatcher and the file system in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MauiApp1.Tests;

public class StartTests
{
    [Fact]
    public void StartsAsMainApplicationDoes()
    {
        var app = MauiProgram.CreateMauiApp();
        var services = app.Services;

        var application = Assert.IsType<App>(services.GetRequiredService<IApplication>());
        var window = (Window)((IApplication)application).CreateWindow(new ActivationState(new MauiContext(services)));

        var navigation = Assert.IsType<NavigationPage>(window.Page);
        Assert.IsType<MainPage>(navigation.CurrentPage);
        Assert.IsType<DeviceService>(services.GetRequiredService<IDeviceService>());
        // Two resolutions give the same object, so both share one instance.
        Assert.Same(services.GetRequiredService<IDeviceService>(), services.GetRequiredService<IDeviceService>());
        Assert.Equal(typeof(CustomWebViewHandler), services.GetRequiredService<IMauiHandlersFactory>().GetHandlerType(typeof(WebView)));
    }
}
