/*
 * Treats two DeviceInfo objects as equal when their CustomUrl strings match. Id and every other
 * field are ignored.
 */
using MauiApp1.Model;

namespace MauiApp1.Common;
public class DeviceInfoComparer : IEqualityComparer<DeviceInfo>
{
    public bool Equals(DeviceInfo x, DeviceInfo y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return false;

        // 比较CustomURL，因为它是标识设备的主要依据
        return x.CustomUrl == y.CustomUrl;
    }

    /// <summary>
    /// A null device or a null CustomUrl hashes to 0, which matches Equals treating two null URLs
    /// as equal.
    /// </summary>
    public int GetHashCode(DeviceInfo obj)
    {
        // 使用CustomURL的哈希代码，因为它是唯一标识设备的依据
        return obj?.CustomUrl?.GetHashCode() ?? 0;
    }
}
