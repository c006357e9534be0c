using Microsoft.Maui.Graphics;
using System.Runtime.CompilerServices;

namespace MauiApp1;

public partial class WebViewPage : ContentPage
{
    /// <summary>
    /// Appends the current tick count as a "t" query parameter so each open requests a fresh page
    /// instead of a cached one; a url that already has a query string gets it as one more parameter.
    /// </summary>
    public WebViewPage(string url)
    {
        InitializeComponent();

        // 使用 webView 显示网页
        webView.Source = new UrlWebViewSource { Url = $"{url}{(url.Contains('?') ? "&" : "?")}t={DateTime.Now.Ticks}" };
    }
    // 重载 OnAppearing 方法
    protected override void OnAppearing()
    {
        base.OnAppearing();
    }
    // 返回按钮的点击事件处理
    private void OnBackButtonClicked(object sender, EventArgs e)
    {

        // Walks back through the in-page history first and only leaves the page once no history is
        // left.
        if (webView.CanGoBack)
        {
            webView.GoBack();
        }
        else
        {
            // 如果不能返回历史记录，则关闭当前页面
            if (Navigation.NavigationStack.Count > 1)
            {
                // 如果导航堆栈中有多于一个页面，弹出当前页面
                Navigation.PopAsync();
            }
            else
            {
                // 如果导航堆栈中只有一个页面，显示提示信息
                DisplayAlert("提示", "已经是第一个页面了！", "确定");
            }
        }
    }

    private async void ClearWebViewCache()
    {
        // Clears session storage, local storage and Cache API entries of the page currently
        // loaded; the cache deletion runs as a promise that is not awaited.
        string script = @"
                window.sessionStorage.clear();
                window.localStorage.clear();
                if ('caches' in window) {
                    window.caches.keys().then(function(cacheNames) {
                        return Promise.all(
                            cacheNames.map(function(cacheName) {
                                return caches.delete(cacheName);
                            })
                        );
                    });
                }
            ";

        await webView.EvaluateJavaScriptAsync(script);
    }

    private async void webView_Navigated(object sender, WebNavigatedEventArgs e)
    {
        // Defines goBack() in the loaded page's global scope after each navigation so page script
        // can call it.
        string script = "function goBack() { window.history.back(); }";
        await webView.EvaluateJavaScriptAsync(script);
    }
}
