/*
 * Discovers devices on the local network by multicasting an SSDP M-SEARCH request that carries a
 * custom header, and merges the devices that answer with the manually added devices kept through
 * IDeviceService into DeviceList, which the page binds to. OnAppearing loads the stored devices,
 * runs a first scan and arms a one-shot timer, and each scan re-arms that timer in its finally
 * block, so scans repeat while the page is shown. OnDisappearing and an item tap stop the timer
 * and cancel and null the shared CancellationTokenSource. OnDisappearing also disposes the
 * HttpClient and sets _isDisposed, which tells OnAppearing to rebuild both. Each device's display
 * name is read over HTTP from its /deviceinfo path, manual entries arrive from a modal popup, and
 * deletions go through DeleteDeviceCommand.
 */
using MauiApp1.Services;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Net.Http;
using System.Net;
using System.Text;
using MauiApp1.Model;
using MauiApp1.Common;

namespace MauiApp1
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Every request is sent to this group and port, and the scan socket joins the same group.
        /// </summary>
        const string MCAST_GRP = "239.255.255.250";
        const int MCAST_PORT = 1900;
        /// <summary>
        /// A reply is kept only if its text contains both the key and the value as substrings
        /// anywhere; the request sends them as a header line too.
        /// </summary>
        const string FILTER_KEY = "X-Custom-Key"; // 设备标识头字段
        const string FILTER_VALUE = "CelDevice";

        /// <summary>
        /// The timer is one-shot because its period is infinite, so a scan only repeats when
        /// BeginScanDevices' finally block calls Change; while it is null, no further scans are
        /// scheduled.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Shared by scans, the timer and taps. It is null after OnDisappearing or a tap, and
        /// BeginScanDevices creates a new one on demand.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        // Add a flag to track scanning state
        private bool _isScanning = false;

        /// <summary>
        /// The UI culture name, for example "en-US", sent with each M-SEARCH in the
        /// X-Custom-Language header.
        /// </summary>
        private readonly string _currentLanguage;
        private readonly IDeviceService _deviceService;
        private HttpClient? _httpClient;
        /// <summary>
        /// Set once OnDisappearing has disposed the HttpClient. While set, ReadTxtFromUrl returns
        /// empty and scans return at once, until OnAppearing rebuilds the client and clears it.
        /// </summary>
        private bool _isDisposed;
        private UdpClient? _udpClient;




        /// <summary>
        /// Replaced as a whole on the main thread by Clear followed by Add, with manual devices
        /// placed before scanned ones.
        /// </summary>
        public ObservableCollection<DeviceInfo> DeviceList { get; } = new();
        public Command<DeviceInfo> DeleteDeviceCommand { get; }

        /// <summary>
        /// Uses its own DeviceService, while the overload below takes an injected one and throws
        /// ArgumentNullException on null; apart from that, both set up identical state.
        /// </summary>
        public MainPage()
        {
            _currentLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name;
            _deviceService = new DeviceService();
            DeleteDeviceCommand = new Command<DeviceInfo>(OnDeleteDevice);
            InitializeComponent();
            // Setting BindingContext to the page is what lets the XAML bind DeviceList and
            // DeleteDeviceCommand.
            BindingContext = this;
            _httpClient = CreateHttpClient();
            _cancellationTokenSource = new CancellationTokenSource();
            NavigationPage.SetTitleIconImageSource(this, null);
            NavigationPage.SetHasNavigationBar(this, true);

           
        }
        public MainPage(IDeviceService deviceService)
        {
            _currentLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name;
            _deviceService = deviceService ?? throw new ArgumentNullException(nameof(deviceService));
            DeleteDeviceCommand = new Command<DeviceInfo>(OnDeleteDevice);
            InitializeComponent();
            BindingContext = this;
            _httpClient = CreateHttpClient();
            _cancellationTokenSource = new CancellationTokenSource();
            NavigationPage.SetTitleIconImageSource(this, null);
            NavigationPage.SetHasNavigationBar(this, true);

       
        }
        private HttpClient CreateHttpClient()
        {
            // One client is reused for every /deviceinfo read until OnDisappearing disposes it.
            return new HttpClient
            {

                Timeout = TimeSpan.FromSeconds(10)
            };
        }
        /// <summary>
        /// Returns the body text on a success status, and an empty string on any other status, on
        /// any exception including the 10 s timeout, or after disposal, so callers never see a
        /// throw. Callers store the result as CustomName, which leaves the name empty for an
        /// unreachable device.
        /// </summary>
        private async Task<string> ReadTxtFromUrl(string url)
        {
            // 如果对象已释放，返回空字符串
            if (_isDisposed) return string.Empty;

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient!.GetAsync(url, cts.Token);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// As an async void override it cannot report failures, so the catch block absorbs them.
        /// Stored devices are shown before the first scan starts, so the list is not empty during
        /// the roughly 2 s scan window.
        /// </summary>
        protected override async void OnAppearing()
        {
            try
            {


                base.OnAppearing();

                // After OnDisappearing the token source is null and the client is disposed, so
                // both are rebuilt before any request can run.
                if (_isDisposed)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _httpClient?.Dispose();
                    _httpClient = CreateHttpClient();
                    _isDisposed = false;
                }

                // 清理旧的定时器

                await RefreshManualDevices();
                await BeginScanDevices();
                var random = new Random();
                // Disposing a timer left over from an earlier appearance keeps a single rescan
                // chain running.
                _timer?.Dispose();
                // First rescan fires after a random 3000–4999 ms delay; Random.Next's upper bound
                // is exclusive. Each tick scans on the main thread, where OnDisappearing and a tap
                // dispose and clear the timer and token source, so a scan never sees them half gone.
                _timer = new System.Threading.Timer(_ => MainThread.BeginInvokeOnMainThread(async () => await BeginScanDevices()), null, TimeSpan.FromMilliseconds(random.Next(3000, 5000)),
              Timeout.InfiniteTimeSpan);


            }
            catch (Exception ex)
            {
            }

        }
        protected override void OnDisappearing()
        {
            try
            {
                base.OnDisappearing();

                // 停止定时器
                if (_timer != null)
                {
                    // Stopping the timer before disposing it keeps a pending tick from starting a
                    // new scan.
                    _timer.Change(Timeout.Infinite, 0);
                    _timer.Dispose();
                    _timer = null;
                }

                // 取消并清理所有挂起的操作
                if (_cancellationTokenSource != null)
                {
                    if (!_cancellationTokenSource.IsCancellationRequested)
                    {
                        // Cancelling makes the linked token of any running SendSsdpRequest fire,
                        // which ends its receive loop early.
                        _cancellationTokenSource.Cancel();
                    }
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }

                // 清理HttpClient
                _httpClient?.Dispose();
                _isDisposed = true;

                // 重置扫描状态
                _isScanning = false;
            }
            catch (Exception ex)
            {
            }

        }


        /// <summary>
        /// Sends one M-SEARCH and, for up to timeout seconds, appends each matching responder to
        /// currentScanResults, with no two entries sharing a CustomUrl. It adds nothing if the page
        /// is disposed, the token source is null, or joining the multicast group fails; every other
        /// exception is absorbed.
        /// </summary>
        private async Task SendSsdpRequest(int timeout, List<DeviceInfo> currentScanResults)
        {
            if (_isDisposed || _cancellationTokenSource == null)
                return;



            // Linking makes the receive loop stop on either page-level cancellation or the timeout
            // set next.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);

            cts.CancelAfter(TimeSpan.FromSeconds(timeout));

            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                sock.ReceiveTimeout = 5000;
                sock.SendTimeout = 5000;

                // 构建type_2搜索请求
                string ssdpRequest = "M-SEARCH * HTTP/1.1\r\n" +
                                  $"{FILTER_KEY}:{FILTER_VALUE}\r\n" +
                                  $"HOST: {MCAST_GRP}:{MCAST_PORT}\r\n" +
                                  "MAN: \"ssdp:discover\"\r\n" +
                                  "MX: 10\r\n" +
                                  "ST: ssdp:all\r\n" +
                                  $"X-Custom-Language:{_currentLanguage}\r\n\r\n";
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // Binding to any local address on port 0 gives an OS-chosen port, so replies sent
                // back to the sender's address arrive on this socket.
                sock.Bind(new IPEndPoint(IPAddress.Any, 0));


                // If the join fails, the scan ends with an empty result list, and the caller still
                // rebuilds DeviceList from stored devices alone.
                try
                {
                    var mcastOption = new MulticastOption(IPAddress.Parse(MCAST_GRP));
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, mcastOption);
                }
                catch (SocketException)
                {
                    return;
                }

                // SendTo and ReceiveFrom are blocking calls, so the whole exchange runs on a pool
                // thread.
                await Task.Run(async () =>
                {
                    try
                    {
                        sock.SendTo(Encoding.ASCII.GetBytes(ssdpRequest), new IPEndPoint(IPAddress.Parse(MCAST_GRP), MCAST_PORT));

                        // Each read takes one datagram into this 8192-byte buffer.
                        byte[] buffer = new byte[8192];
                        // With the 2 s window that BeginScanDevices passes, the loop stops polling
                        // about 2 s after the send.
                        var endTime = DateTime.Now.AddSeconds(timeout);

                        while (DateTime.Now < endTime && !cts.Token.IsCancellationRequested)
                        {
                            // Reading only when Available is above zero keeps ReceiveFrom from
                            // blocking, and otherwise the loop waits 100 ms. When the token
                            // cancels, that wait throws OperationCanceledException, which the
                            // inner catch absorbs.
                            if (sock.Available > 0)
                            {
                                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                                // remoteEndPoint is filled with the sender, and its address
                                // becomes the device's base URL.
                                int bytesRead = sock.ReceiveFrom(buffer, ref remoteEndPoint);
                                string responseData = Encoding.ASCII.GetString(buffer, 0, bytesRead);

                                // 检查是否是目标设备的响应
                                if (responseData.Contains(FILTER_KEY) && responseData.Contains(FILTER_VALUE))
                                {
                                    // 解析响应
                                    string[] lines = responseData.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                    // 获取设备IP
                                    string deviceIP = ((IPEndPoint)remoteEndPoint).Address.ToString();

                                    // 创建设备信息对象
                                    DeviceInfo deviceInfo = new DeviceInfo
                                    {
                                        addType = DeviceType.AutoScanned, // 自动扫描设备
                                        CustomUrl = "http://" + deviceIP,  // 使用设备IP作为URL
                                        USN = "",
                                        DeviceType = "Music Server",
                                        Location = "http://" + deviceIP + "/device.html",
                                        VendorName = "http://" + deviceIP + "/static/images/vendor_name.png",
                                        VendorLogo = "http://" + deviceIP + "/static/images/vendor_logo.png",
                                        DeviceLogo = "http://" + deviceIP + "/static/images/device.png",
                                    };

                                    // 提取自定义信息
                                    foreach (string line in lines)
                                    {
                                        // The header name is matched case-insensitively, and if
                                        // several X-Custom-Info lines appear, the last one wins.
                                        if (line.StartsWith("X-Custom-Info:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            deviceInfo.CustomInfo = line.Substring("X-Custom-Info:".Length).Trim();
                                        }
                                    }

                                    // CustomUrl is built from the sender's IP just above, so this
                                    // test always passes here.
                                    if (!string.IsNullOrEmpty(deviceInfo.CustomUrl))
                                    {
                                        // The name is fetched before the duplicate check, so each
                                        // repeated reply makes its own request. Each request can
                                        // take up to 10 s, which can push the loop past its
                                        // deadline.
                                        deviceInfo.CustomName = await ReadTxtFromUrl(deviceInfo.CustomUrl + "/deviceinfo");
                                        // 检查是否已经存在相同设备
                                        if (!currentScanResults.Any(d => d.CustomUrl == deviceInfo.CustomUrl))
                                        {
                                            currentScanResults.Add(deviceInfo);

                                        }
                                    }
                                }
                            }

                            await Task.Delay(100, cts.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }, cts.Token);
            }
            catch (Exception ex) 
            {
            }
            finally
            {
                try
                {
                    // Closing in finally ends the socket whichever way the loop exits; the using
                    // declaration disposes it as well.
                    sock.Close();
                }
                catch (Exception ex)
                {
                }
            }
        }
        private async Task SendSsdpRequestUDP(int timeout, List<DeviceInfo> currentScanResults)
        {
            if (_isDisposed || _cancellationTokenSource == null)
                return;
            pingfun.PerformInitialPing();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);

            cts.CancelAfter(TimeSpan.FromSeconds(timeout));

            _udpClient = new UdpClient();
            try
            {
                _udpClient.Client.ReceiveTimeout = 5000;
                _udpClient.Client.SendTimeout = 5000;

                // 构建type_2搜索请求

                string ssdpRequest = "M-SEARCH * HTTP/1.1\r\n" +
                                  $"{FILTER_KEY}:{FILTER_VALUE}\r\n" +
                                  $"HOST: {MCAST_GRP}:{MCAST_PORT}\r\n" +
                                  "MAN: \"ssdp:discover\"\r\n" +
                                  "MX: 10\r\n" +
                                  "ST: ssdp:all\r\n" +
                                  $"X-Custom-Language:{_currentLanguage}\r\n\r\n";

                byte[] ssdpRequestBytes = Encoding.ASCII.GetBytes(ssdpRequest);
                IPEndPoint multicastEndPoint = new IPEndPoint(IPAddress.Parse(MCAST_GRP), MCAST_PORT);

                // 加入多播组
                _udpClient.JoinMulticastGroup(IPAddress.Parse(MCAST_GRP));

                // 发送SSDP搜索请求
                _udpClient.Send(ssdpRequestBytes, ssdpRequestBytes.Length, multicastEndPoint);

                // 等待响应
                try
                {
                    byte[] buffer = new byte[8192];
                    var endTime = DateTime.Now.AddSeconds(timeout);

                    while (DateTime.Now < endTime)
                    {
                        IPEndPoint responseEndPoint = null;
                        byte[] responseBytes = _udpClient.Receive(ref responseEndPoint);
                        string responseData = Encoding.ASCII.GetString(responseBytes);

                        // 检查是否是目标设备的响应
                        if (responseData.Contains(FILTER_KEY) && responseData.Contains(FILTER_VALUE))
                        {
                            // 解析响应
                            string[] lines = responseData.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                            // 获取设备IP
                            string deviceIP = responseEndPoint.Address.ToString();

                            // 创建设备信息对象
                            DeviceInfo deviceInfo = new DeviceInfo
                            {
                                addType = DeviceType.AutoScanned, // 自动扫描设备
                                CustomUrl = "http://" + deviceIP,  // 使用设备IP作为URL
                                USN = "",
                                DeviceType = "Music Server",
                                Location = "http://" + deviceIP + "/device.html",
                                VendorName = "http://" + deviceIP + "/static/images/vendor_name.png",
                                VendorLogo = "http://" + deviceIP + "/static/images/vendor_logo.png",
                                DeviceLogo = "http://" + deviceIP + "/static/images/device.png",
                            };

                            // 提取自定义信息
                            foreach (string line in lines)
                            {
                                if (line.StartsWith("X-Custom-Info:", StringComparison.OrdinalIgnoreCase))
                                {
                                    deviceInfo.CustomInfo = line.Substring("X-Custom-Info:".Length).Trim();
                                }
                            }

                            // 如果有URL，获取设备名称
                            if (string.IsNullOrEmpty(deviceInfo.CustomUrl)) break;
                            deviceInfo.CustomName = await ReadTxtFromUrl(deviceInfo.CustomUrl + "/deviceinfo");

                            // 检查是否已经存在相同设备
                            if (currentScanResults.Any(d => d.CustomUrl == deviceInfo.CustomUrl)) break;
                            currentScanResults.Add(deviceInfo);
                            break;


                        }

                        await Task.Delay(100, cts.Token);
                    }
                }
                catch (Exception ex)
                {
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Reloads the stored manual devices but keeps the scanned entries already in DeviceList,
        /// so a manual add shows without waiting for a scan. For example, with stored manual A and
        /// shown scanned X and Y, the list becomes A, X, Y. The list update is posted and not
        /// awaited, so this method can return before the list changes.
        /// </summary>
        private async Task RefreshManualDevices()
        {
            var manualDevices = (await _deviceService.GetAllDevicesAsync()).Where(d => d.addType == DeviceType.ManuallyAdded).ToList();
            var autoScannedDevices = DeviceList.Where(d => d.addType == DeviceType.AutoScanned)
                .ToList();
            var newDeviceList = new List<DeviceInfo>();
            newDeviceList.AddRange(manualDevices);
            newDeviceList.AddRange(autoScannedDevices);
            // 使用主线程更新UI
            MainThread.BeginInvokeOnMainThread(() =>
            {

                DeviceList.Clear();
                foreach (var device in newDeviceList)
                {
                    DeviceList.Add(device);
                }
            });
        }
        // 手动输入按钮点击事件
        public async void OnManualEntryButtonClicked(object sender, EventArgs e)
        {
            // A new popup is created on each click, and the page adds its handler to receive the
            // saved entry.
            var popup = new ManualEntryPopup();
            popup.DeviceSaved -= OnDeviceSaved;
            popup.DeviceSaved += OnDeviceSaved;
            await Navigation.PushModalAsync(popup);
        }
        /// <summary>
        /// As an async void handler, any exception from the HTTP read or the save is not caught
        /// here.
        /// </summary>
        private async void OnDeviceSaved(object sender, DeviceEventArgs e)
        {

            // The entry may carry its own http:// or https://; a bare address gets http://.
            var url = e.Device.CustomURL.Contains("://") ? e.Device.CustomURL : "http://" + e.Device.CustomURL;
            var newDevice = new DeviceInfo
            {

                CustomInfo = e.Device.CustomInfo,
                CustomName = await ReadTxtFromUrl(url + "/deviceinfo"),
                CustomUrl = url,
                USN = "",
                DeviceType = "Music Server",
                Location = url + "/device.html",
                VendorName = url + "/static/images/vendor_name.png",
                VendorLogo = url + "/static/images/vendor_logo.png",
                DeviceLogo = url + "/static/images/device.png",
                addType = DeviceType.ManuallyAdded // 手动添加的设备
            };

            await _deviceService.AddOrUpdateDeviceAsync(newDevice);
            // Refreshing right after the save shows the new manual device at the front of the
            // list.
            await RefreshManualDevices();
        }
        // 处理 CollectionView 项的点击事件
        private async void OnCollectionViewItemTapped(object sender, TappedEventArgs e)
        {
            try
            {
                // Only a view whose BindingContext is a DeviceInfo with a non-empty URL opens a
                // page, and other taps do nothing.
                if ((sender as View)?.BindingContext is DeviceInfo tappedDevice && !string.IsNullOrEmpty(tappedDevice.CustomUrl))
                {
                    // 停止定时器和网络请求
                    _timer?.Change(Timeout.Infinite, 0);
                    _timer?.Dispose();
                    _timer = null;
                    // Cancelling stops any running scan, and nulling the source makes the next
                    // BeginScanDevices create a fresh one.
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    // Clearing the flag keeps a later scan from being skipped because of the
                    // interrupted one.
                    _isScanning = false;

                    var webViewPage = new WebViewPage(tappedDevice.CustomUrl);
                    await Navigation.PushAsync(webViewPage);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs one 2 s scan, then rebuilds DeviceList with stored manual devices first and scanned
        /// devices sorted by CustomName. It returns at once if a scan is running or cancellation
        /// was requested, and its finally block re-arms the timer so scans repeat.
        /// </summary>
        private async Task BeginScanDevices()
        {

            // The source is null after a tap, so it is recreated here rather than letting the next
            // check throw.
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // Check if scanning is already in progress or cancellation is requested
            if (_isScanning || _cancellationTokenSource.Token.IsCancellationRequested)
                return;



            try
            {
                _isScanning = true;
                List<DeviceInfo> currentScanResults = new List<DeviceInfo>();
                await SendSsdpRequest(2, currentScanResults);
                

                // A tap or OnDisappearing during the window leaves DeviceList untouched.
                if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
                    return;

                // Stored devices are read after the window, so adds and deletes made during it show.
                var devices = await _deviceService.GetAllDevicesAsync();
                var manualDevices = devices.Where(d => d.addType == DeviceType.ManuallyAdded).ToList();

                var newDeviceList = new List<DeviceInfo>();

                // 先添加手动添加的设备
                newDeviceList.AddRange(manualDevices);

                // 然后添加自动扫描的设备，按名称排序
                newDeviceList.AddRange(currentScanResults.OrderBy(d => d.CustomName));

                // 使用主线程更新UI
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Checked again because the page can be cancelled between posting this update
                    // and running it.
                    if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
                        return;

                    DeviceList.Clear();
                    foreach (var device in newDeviceList)
                    {
                        DeviceList.Add(device);
                    }
                });

            }
            catch (OperationCanceledException)
            {
            }
            catch (SocketException)
            {
            }
            finally
            {
                // Clearing the flag here also covers the early return on cancellation, so the next
                // tick is not blocked.
                _isScanning = false;
                // The timer is re-armed only while not cancelled and while a timer exists. After
                // OnDisappearing or a tap it is null, which ends the chain. Random.Next(3000,
                // 5000) gives a delay of 3000 to 4999 ms.
                if (_cancellationTokenSource?.Token.IsCancellationRequested == false && _timer != null)
                {
                    var random = new Random();
                    this._timer.Change(TimeSpan.FromMilliseconds(random.Next(3000, 5000)),
                              Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Removes the device from storage by Id first, then from DeviceList, so if storage throws,
        /// the entry stays visible and the error is shown instead.
        /// </summary>
        private async void OnDeleteDevice(DeviceInfo device)
        {
            if (device == null)
                return;

            try
            {

                await _deviceService.DeleteDeviceAsync(device.Id);
                if (DeviceList.Contains(device))
                {
                    DeviceList.Remove(device);

                }
            }
            catch (Exception ex)
            {
                // The alert text shows the exception's message to the user.
                await DisplayAlert("错误", $"删除设备时出现错误：{ex.Message}", "确定");
            }

        }
    }
}
