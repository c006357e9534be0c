using Microsoft.Maui.Handlers;

namespace MauiApp1;

/// <summary>
/// The handler of every WebView in the app (MauiProgram registers it).
/// </summary>
public class CustomWebViewHandler : WebViewHandler
{
#if ANDROID
    /// <summary>
    /// WebViewPage runs script in the device page and clears its storages; each open loads it
    /// fresh.
    /// </summary>
    protected override void ConnectHandler(Android.Webkit.WebView platformView)
    {
        base.ConnectHandler(platformView);
        platformView.Settings.JavaScriptEnabled = true;
        platformView.Settings.DomStorageEnabled = true;
        platformView.Settings.CacheMode = Android.Webkit.CacheModes.NoCache;
    }
#endif
}
