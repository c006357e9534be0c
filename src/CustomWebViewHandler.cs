using Microsoft.Maui.Handlers;

namespace MauiApp1;

/// <summary>
/// The handler of every WebView in the app (MauiProgram registers it).
/// </summary>
public class CustomWebViewHandler : WebViewHandler
{
}
