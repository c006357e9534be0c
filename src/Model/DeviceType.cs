namespace MauiApp1.Model
{
    /// <summary>
    /// How a device came into the list: typed in by IP, or found by the SSDP scan.
    /// </summary>
    public enum DeviceType
    {
        ManuallyAdded,
        AutoScanned
    }
}
