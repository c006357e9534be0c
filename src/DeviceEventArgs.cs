/*
 * Carries one device description in an event; the nested DeviceInfo, not the model type of that
 * name, holds its settable fields.
 */
using MauiApp1.Model;

namespace MauiApp1;

public class DeviceEventArgs : EventArgs
{
    public DeviceInfo Device { get; }

    public DeviceEventArgs(DeviceInfo device)
    {
        Device = device;
    }

    public class DeviceInfo
    {
        public string CustomName { get; set; }
        public string CustomURL { get; set; }
        public string CustomInfo { get; set; }
		public string Id {  get; set; }
		public DeviceType deviceType { get; set; }
    }
}
