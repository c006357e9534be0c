using MauiApp1.Model;

namespace MauiApp1.Services
{
    /// <summary>
    /// The device store as MainPage uses it.
    /// </summary>
    public interface IDeviceService
    {
        Task<List<DeviceInfo>> GetAllDevicesAsync();
        Task AddOrUpdateDeviceAsync(DeviceInfo deviceInfo);
        Task DeleteDeviceAsync(string id);
    }
}
