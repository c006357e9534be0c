/*
 * Android application labelled nManager; it leaves building the app to MauiProgram.CreateMauiApp.
 */
using Android.App;
using Android.Runtime;

namespace MauiApp1;

[Application(Label = "nManager")]
public class MainApplication : MauiApplication
{
	public MainApplication(IntPtr handle, JniHandleOwnership ownership)
		: base(handle, ownership)
	{
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
