/*
 * Android launcher activity for the app. On both create and resume it draws the app under the
 * system bars and, on Android 10 and later, turns off the contrast scrim the system would add
 * behind them. The settings are applied again on resume so the look survives returning from the
 * background.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Google.Android.Material.Internal;         // 用于 EdgeToEdgeUtils

namespace MauiApp1;
/// <summary>
/// The system reports the listed changes (rotation, size, UI mode, density) to the running activity
/// instead of recreating it, and SingleTop reuses the activity already on top instead of starting a
/// second one.
/// </summary>
[Activity(
    Theme = "@style/Maui.SplashTheme",
    MainLauncher = true,
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize |
                           ConfigChanges.Orientation |
                           ConfigChanges.UiMode |
                           ConfigChanges.ScreenLayout |
                           ConfigChanges.SmallestScreenSize |
                           ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle savedInstanceState)
    {
        // 启用 Edge-to-Edge UI
        EdgeToEdgeUtils.ApplyEdgeToEdge(this.Window, true);


        // Android 10（API 29）以上，设置合法的透明背景/导航栏
        if (OperatingSystem.IsAndroidVersionAtLeast(29))
        {
            // 禁用系统自动覆盖对比度逻辑
            this.Window.StatusBarContrastEnforced = false;
            this.Window.NavigationBarContrastEnforced = false;
        }

        base.OnCreate(savedInstanceState);
    }

    protected override void OnResume()
    {
        // 防止从后台回来却丢失 UI 效果
        EdgeToEdgeUtils.ApplyEdgeToEdge(this.Window, true);

        // The contrast-enforcement properties exist only from API 29, so the check guards older
        // devices.
        if (OperatingSystem.IsAndroidVersionAtLeast(29))
        {
            this.Window.StatusBarContrastEnforced = false;
            this.Window.NavigationBarContrastEnforced = false;
        }

        base.OnResume();
    }
}
