/*
 * Describes a device as a SQLite row keyed by a string Id. The header constructor reads name, URL,
 * info, type, location and USN from named keys, uses defaults for missing ones, and pulls an IPv4
 * address out of the URL. The parameterless constructor, which sqlite-net needs to build rows it
 * reads, sets placeholder values. The three image properties are marked Ignore and so are never
 * stored.
 */
using SQLite;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MauiApp1.Model
{
    public class DeviceInfo
    {
        [PrimaryKey]
        public string Id { get; set; } = string.Empty; // 添加唯一标识
        public int LastOpen { get; set; } // 标记最后访问的设备
        /// <summary>
        /// DeviceService sorts by this field, putting ManuallyAdded devices first, and deletes
        /// AutoScanned rows on exit.
        /// </summary>
        public DeviceType addType { get; set; } // 设备的添加类型

        public string RealIp { get; set; } = string.Empty; // 使用空字符串作为默认IP
        public string CustomName { get; set; } = string.Empty;
        public string CustomUrl { get; set; } = string.Empty;
        [Ignore]
        public string GarviNixImage { get; set; } = string.Empty; //根据设备动态获取
        [Ignore]
        public string CelLogoImage { get; set; } = string.Empty;//根据设备动态获取
        [Ignore]
        public string NS6Image { get; set; } = string.Empty; //根据设备动态获取
        public string VendorName { get; set; } = string.Empty;
        public string VendorLogo { get; set; } = string.Empty;
        public string DeviceLogo { get; set; } = string.Empty;
        public string CustomInfo { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string USN { get; set; } = string.Empty;
        public DateTime CreateTime { get; set; } = DateTime.Now;
        public DateTime EditTime { get; set; } = DateTime.Now;

        public DeviceInfo(Dictionary<string, string> headers)
        {
            // A null or empty header map is rejected before any field is set.
            if (headers == null || !headers.Any())
                throw new ArgumentException("Header dictionary cannot be null or empty.", nameof(headers));
            Id = Guid.NewGuid().ToString(); // 自动生成唯一ID

            // Each lookup uses the key exactly as written, so headers that differ only in letter
            // case match only if the dictionary was built with a case-insensitive comparer.
            CustomName = headers.GetValueOrDefault("X-Custom-Name") ?? "Unknown Device";
            CustomUrl = headers.GetValueOrDefault("X-Custom-URL") ?? string.Empty;
            CustomInfo = headers.GetValueOrDefault("X-Custom-Info") ?? string.Empty;
            this.DeviceType = headers.GetValueOrDefault("X-deviceType") ?? "Unknown";
            Location = headers.GetValueOrDefault("LOCATION") ?? string.Empty;
            // A missing USN gets a fresh random GUID, so it will differ each time the same device
            // is built from headers without one.
            USN = headers.GetValueOrDefault("USN") ?? Guid.NewGuid().ToString();
            RealIp = GetIp(headers.GetValueOrDefault("X-Custom-URL") ?? string.Empty);
            VendorName = "Unknown Vendor";
            VendorLogo = "default_vendor.png";
            DeviceLogo = "default_device.png";
            LastOpen = 0; // 默认为未访问
            CreateTime = DateTime.Now;
            EditTime = DateTime.Now;
        }
        private string GetIp(string customUrl)
        {
            try
            {
                string pattern = @"\b(?:[0-9]{1,3}\.){3}[0-9]{1,3}\b";
                string ipv4_address = "";

                var match = Regex.Match(customUrl, pattern);
                if (match.Success)
                {
                    ipv4_address = match.Value;
                }
                return ipv4_address;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error resolving IP address.", ex);
            }
        }
        public DeviceInfo()
        { Id = Guid.NewGuid().ToString(); // 自动生成唯一ID
            CustomName = "New Device";
            CustomUrl = string.Empty;
            CustomInfo = string.Empty;
            DeviceType = "Unknown";
            Location = string.Empty;
            USN = Guid.NewGuid().ToString();
            RealIp = string.Empty;
            VendorName = "Unknown Vendor";
            VendorLogo = "default_vendor.png";
            DeviceLogo = "default_device.png";
            LastOpen = 0; // 默认为未访问
            CreateTime = DateTime.Now;
            EditTime = DateTime.Now;
        }
    }
}
