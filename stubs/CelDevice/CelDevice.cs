// Stand-in for a CelDevice music server, for running and testing nManager without one: answers
// the app's SSDP M-SEARCH from its own 127.0.0.x address and serves /deviceinfo, its page and
// blank images over HTTP there. Usage: CelDevice IP NAME
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class CelDevice : IDisposable
{
    const string MCAST_GRP = "239.255.255.250";

    // A 1x1 transparent PNG for every /static/images/*.png.
    static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

    readonly IPAddress _ip;
    readonly string _name;
    readonly UdpClient _ssdp = new(AddressFamily.InterNetwork);
    readonly HttpListener _http = new();

    public CelDevice(string ip, string name)
    {
        _ip = IPAddress.Parse(ip);
        _name = name;
        // Several stand-ins share port 1900, each in the group on the loopback interface.
        _ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _ssdp.Client.Bind(new IPEndPoint(IPAddress.Parse(MCAST_GRP), 1900));
        _ssdp.JoinMulticastGroup(IPAddress.Parse(MCAST_GRP), IPAddress.Loopback);
        _http.Prefixes.Add($"http://{ip}:80/");
        _http.Start();
        _ = AnswerSearches();
        _ = Serve();
    }

    async Task AnswerSearches()
    {
        while (true)
        {
            var request = await _ssdp.ReceiveAsync();
            var text = Encoding.ASCII.GetString(request.Buffer);
            if (!text.StartsWith("M-SEARCH") || !text.Contains("X-Custom-Key:CelDevice")) continue;
            // The reply is unicast from the device's own address, which the app takes as its IP.
            using var reply = new UdpClient(new IPEndPoint(_ip, 0));
            var answer = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nX-Custom-Key: CelDevice\r\nX-Custom-Info: {_name}\r\n\r\n");
            await reply.SendAsync(answer, request.RemoteEndPoint);
        }
    }

    async Task Serve()
    {
        while (true)
        {
            var context = await _http.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            var (type, body) = path switch
            {
                "/deviceinfo" => ("text/plain", Encoding.UTF8.GetBytes(_name)),
                "/" or "/device.html" => ("text/html", Encoding.UTF8.GetBytes(
                    $"<html><head><title>{_name}</title></head><body><h1>{_name}</h1></body></html>")),
                _ when path.StartsWith("/static/images/") && path.EndsWith(".png") => ("image/png", BlankPng),
                _ => ("", Array.Empty<byte>())
            };
            if (type == "") context.Response.StatusCode = 404;
            context.Response.ContentType = type;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _http.Close();
        _ssdp.Dispose();
    }

    public static void Main(string[] args)
    {
        using var device = new CelDevice(args[0], args[1]);
        Console.WriteLine($"CelDevice \"{args[1]}\" on {args[0]}");
        Thread.Sleep(Timeout.Infinite);
    }
}
