/*
 * Builds the app. It registers App, two fonts under short aliases, the crash handler, the services
 * and a custom handler used for every WebView.
 */
using MauiApp1.Common;
using MauiApp1.Services;
using Microsoft.Extensions.Logging;

namespace MauiApp1;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});
        // 这里可以集中初始化
        CrashHandler.Initialize();
		// Each request for MainPage builds a new page, handed the single shared IDeviceService;
		// services are resolved only on request, so registering it below still works.
		builder.Services.AddTransient<MainPage>(serviceProvider =>
			new MainPage(serviceProvider.GetRequiredService<IDeviceService>()));
		builder.Services.AddSingleton<IDeviceService, DeviceService>();
		// One generator serves the whole app, built with the fixed arguments 1 and 1.
		builder.Services.AddSingleton<ISnowflakeIdGenerator>(provider => new SnowflakeIdGenerator(1, 1));
		builder.ConfigureMauiHandlers(handlers =>
		{
            handlers.AddHandler(typeof(WebView), typeof(CustomWebViewHandler));
        });
		return builder.Build();
	}
}
