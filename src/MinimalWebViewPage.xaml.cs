using Microsoft.Maui.Controls.PlatformConfiguration;
using static Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page;
using static Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.NavigationPage;

namespace MauiApp1;

public partial class MinimalWebViewPage : ContentPage
{
	private readonly string _originalUrl;

	public MinimalWebViewPage(string url)
	{
		InitializeComponent();

		_originalUrl = url;
        // 设置底部安全区域，避免导航栏遮挡底部按钮
        On<iOS>().SetUseSafeArea(true);
        LoadUrl(url);
	}
	protected override void OnAppearing()
	{
		base.OnAppearing();


        // These iOS bar settings are applied only when the app's root page is a NavigationPage;
        // otherwise nothing changes.
        if (Application.Current.MainPage is NavigationPage navigationPage)
        {
            // 设置NavigationPage为半透明，确保背部栏背景是透明的
            navigationPage.On<iOS>().SetIsNavigationBarTranslucent(true);

            // 不使用大标题
            navigationPage.On<iOS>().SetPrefersLargeTitles(false);
        }
	}
    private void LoadUrl(string url)
	{
		// A null url throws on StartsWith and ends in the catch, so the error page is shown in its
		// place.
		try
		{
			if (!url.StartsWith("http://") && !url.StartsWith("https://"))
			{
				url = "http://" + url;
			}
            string separator = url.Contains('?') ? "&" : "?";
            string newUrl = url + separator + "t=" + DateTime.Now.Ticks;
			webView.Source = new UrlWebViewSource { Url = newUrl };
		}
		catch (Exception ex)
		{
			DisplayErrorMessage("加载URL时出错: " + ex.Message);
		}
	}


    /// <summary>
    /// Web history comes first, then the navigation stack; with only this page on the stack, an
    /// alert is shown and the page stays.
    /// </summary>
    private void OnBackButtonClicked(object sender, EventArgs e)
    {
        if (webView.CanGoBack)
        {
            // 如果WebView可以回退，则执行WebView的回退操作
            webView.GoBack();
        }
        else
        {
            // 否则执行正常的页面回退操作
            if (Navigation.NavigationStack.Count > 1)
            {
                Navigation.PopAsync();
            }
            else
            {
                DisplayAlert("提示", "已经是第一个页面了！", "确定");
            }
        }
    }


    // 显示错误信息
    private void DisplayErrorMessage(string message)
	{
		// The braces in the CSS are doubled because the string is interpolated, and the message is
		// placed in the page body.
		string errorHtml = $@"
            <html>
            <head>
                <meta name='viewport' content='width=device-width, initial-scale=1.0'>
                <style>
                    body {{ 
                        font-family: -apple-system, system-ui, sans-serif; 
                        text-align: center; 
                        padding: 20px; 
                        color: #333;
                    }}
                    .error-container {{
                        margin: 0 auto;
                        max-width: 500px;
                        padding: 20px;
                        background-color: #f8f8f8;
                        border-radius: 8px;
                        box-shadow: 0 2px 4px rgba(0,0,0,0.1);
                    }}
                    h2 {{ color: #e74c3c; }}
                    .btn {{
                        display: inline-block;
                        padding: 10px 20px;
                        background-color: #3498db;
                        color: white;
                        border-radius: 4px;
                        text-decoration: none;
                        margin-top: 15px;
                    }}
                </style>
            </head>
            <body>
                <div class='error-container'>
                    <h2>页面加载失败</h2>
                    <p>{message}</p>
                    <p>请检查网络连接和URL是否正确。</p>
                    <a href='javascript:window.location.reload();' class='btn'>重新加载</a>
                </div>
            </body>
            </html>";

		webView.Source = new HtmlWebViewSource { Html = errorHtml };
	}

    /// <summary>
    /// Returning true consumes the system back press, so the page stays while there is web history;
    /// otherwise the default handling applies.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // 如果WebView可以回退，则执行WebView的回退操作
        if (webView.CanGoBack)
        {
            webView.GoBack();
            return true; // 表示事件已处理
        }

        // 否则执行默认行为
        return base.OnBackButtonPressed();
    }
}
