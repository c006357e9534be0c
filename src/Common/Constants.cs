/*
 * Holds the SQLite file name and open flags, plus a database path that is rebuilt under the app
 * data directory each time it is read.
 */
using SQLite;

namespace MauiApp1.Common;
public static class Constants
{
    // 数据库文件名
    public const string DatabaseFilename = "jalrevex.db3";

    // 数据库连接标志
    public const SQLiteOpenFlags Flags =
        SQLiteOpenFlags.ReadWrite | // 打开数据库为读写模式
        SQLiteOpenFlags.Create | // 如果数据库文件不存在则创建
        SQLiteOpenFlags.SharedCache; // 共享缓存提高多线程访问性能

    // 动态生成数据库文件的完整路径
    public static string DatabasePath =>
        Path.Combine(FileSystem.AppDataDirectory, DatabaseFilename);
}
