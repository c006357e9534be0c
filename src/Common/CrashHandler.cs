namespace MauiApp1.Common;
/// <summary>
/// Appends every unhandled or unobserved exception, with its time, to crash.log in the app data
/// folder.
/// </summary>
public static class CrashHandler
{
    public static void Initialize()
    {
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Log(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (s, e) => Log(e.Exception);
    }

    private static void Log(Exception? ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
        }
        catch
        {
            // 写日志失败时不能再抛出
        }
    }
}
