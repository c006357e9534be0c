/*
 * Stores DeviceInfo rows in one local SQLite database through an async connection that is opened
 * lazily. Every public operation first awaits Init, which opens the connection and creates the
 * table on first use and returns at once afterwards. AddOrUpdateDeviceAsync looks a device up by
 * CustomUrl and reuses the stored Id on a match; otherwise it assigns a new snowflake-generated
 * Id. Listing is sorted in memory, LastOpen is set to 1 on at most one row, and clean-up removes
 * auto-scanned rows.
 */
using MauiApp1.Common;
using MauiApp1.Model;
using SQLite;

namespace MauiApp1.Services
{
    public class DeviceService : IDeviceService
    {
        /// <summary>
        /// Stays null until Init has created the table; the null checks after each Init refuse to
        /// run queries before that.
        /// </summary>
        private SQLiteAsyncConnection _database;
        private readonly ISnowflakeIdGenerator _snowflakeIdGenerator;
        private bool _isInitialized;
        public DeviceService()
        {
            _snowflakeIdGenerator = new SnowflakeIdGenerator(datacenterId: 1, workerId: 1); // 或者根据需要调整参数
            _isInitialized = false;
        }
        /// <summary>
        /// This overload leaves _isInitialized at its default false, so Init still runs on first
        /// use.
        /// </summary>
        public DeviceService(ISnowflakeIdGenerator snowflakeIdGenerator)
        {
            _snowflakeIdGenerator = snowflakeIdGenerator;

        }

        private async Task Init()
        {
            if (_isInitialized) return; // 如果已经初始化，则直接返回
            // Either check passing means a connection with the table already exists.
            if (_database != null) return;

            // Set only once the table exists, so a concurrent first call does not query before it.
            var database = new SQLiteAsyncConnection(Constants.DatabasePath, Constants.Flags);
            await database.CreateTableAsync<DeviceInfo>();
            _database = database;
            _isInitialized = true;
        }

        public async Task AddDeviceAsync(DeviceInfo deviceInfo)
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");
            await _database.InsertAsync(deviceInfo);
        }

        public async Task<List<DeviceInfo>> GetAllDevicesAsync()
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");

            var devices = await _database.Table<DeviceInfo>().ToListAsync(); // 仍然需要异步获取数据
            // Manually added devices get key -1 and all others get 1, so manual devices come
            // first; within each group the newest EditTime leads. A manual device edited yesterday
            // therefore precedes an auto-scanned one edited today.
            return devices.OrderBy(d => d.addType == DeviceType.ManuallyAdded ? -1 : 1) // 先排序添加类型
                  .ThenByDescending(d => d.EditTime) // 然后按修改时间倒序排序
                  .ToList(); // 将排序后的结果转换为 List
        }

        public async Task<DeviceInfo> GetDeviceAsync(string id)
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");
            // Returns null when no row has this Id.
            return await _database.Table<DeviceInfo>().Where(d => d.Id == id).FirstOrDefaultAsync();
        }

        public async Task UpdateDeviceAsync(DeviceInfo deviceInfo)
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");
            // UpdateAsync finds the row by primary key Id, so the Id must belong to a stored row.
            await _database.UpdateAsync(deviceInfo);
        }

        public async Task AddOrUpdateDeviceAsync(DeviceInfo deviceInfo)
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");
    
            // Existence is decided by CustomUrl, not Id; an update takes over the stored row's Id
            // and CreateTime.
            if (await DeviceExistsAsync(deviceInfo.CustomUrl))
            {
                // The count check just found a match, so FirstAsync has a row to return; if
                // several rows share the URL, the first one wins.
                var stored = await _database.Table<DeviceInfo>().Where(d => d.CustomUrl == deviceInfo.CustomUrl).FirstAsync();
                deviceInfo.Id = stored.Id;
                deviceInfo.CreateTime = stored.CreateTime;
                // 设备已存在，更新EditTime和其他必要的字段
                deviceInfo.EditTime = DateTime.UtcNow;
                await UpdateDeviceAsync(deviceInfo);
            }
            else
            {
                // 设备不存在，添加新设备
                deviceInfo.Id = await GetNextDeviceIdAsync();
                deviceInfo.CreateTime = DateTime.UtcNow;
                deviceInfo.EditTime = deviceInfo.CreateTime; // 初始化EditTime
                await AddDeviceAsync(deviceInfo);
            }
        }

        private async Task<bool> DeviceExistsAsync(string customURL)
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");
            // 执行查询，根据CustomURL检查设备是否存在
            var query = $"SELECT COUNT(*) FROM DeviceInfo WHERE CustomURL = ?";
            // Passes the URL as a bound parameter and treats any count above zero as an existing
            // device.
            return await _database.ExecuteScalarAsync<int>(query, customURL) > 0;

         }

        public Task<string> GetNextDeviceIdAsync()
        {
            // Wraps the synchronous generator in a completed task and returns the long ID as its
            // decimal string.
            return Task.FromResult(_snowflakeIdGenerator.Generate().ToString()); // 或者根据需要调整返回格式
        }

        public async Task UpdateLastOpenAsync(string id)
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");
            // 重置所有设备的LastOpen状态
            var devices = await _database.Table<DeviceInfo>().ToListAsync();
            foreach (var device in devices)
            {
                device.LastOpen = device.Id == id ? 1 : 0;
            }
            await _database.UpdateAllAsync(devices);
        }

        public async Task CleanUpOnExitAsync()
        {

            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");

            // 删除所有 addType 为 AutoScanned 的设备
            var devicesToDelete = await _database.Table<DeviceInfo>()
                .Where(d => d.addType == DeviceType.AutoScanned)
                .ToListAsync();

            // Deletes one row per call, matched by primary key.
            foreach (var device in devicesToDelete)
            {
                await _database.DeleteAsync(device); // 删除符合条件的设备
            }
        }

        /// <summary>
        /// Deletes by primary key without loading the row. DelDeviceAsync gets the same result by
        /// reading the row first and deleting it only if it is found.
        /// </summary>
        public async Task DeleteDeviceAsync(string id)
        {
            await Init();
            if (_database == null) throw new InvalidOperationException("Database not initialized");
            // 使用主键删除设备
            await _database.DeleteAsync<DeviceInfo>(id);
        }

        public async Task DelDeviceAsync(string id)
        {
            await Init(); // 确保数据库已初始化
            if (_database == null) throw new InvalidOperationException("Database not initialized");
            var device = await _database.Table<DeviceInfo>()
                                       .Where(i => i.Id == id)
                                       .FirstOrDefaultAsync();

            if (device != null)
            {
                await _database.DeleteAsync(device);
            }
        }


    }
}
