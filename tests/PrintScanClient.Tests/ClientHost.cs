using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrintScan.Client;
using PrintScan.Client.Protocol;
using Portal = PortalServer.PortalServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintScan.Client.Tests;

/// <summary>
/// 用 Program.ConfigureServices 构建的主机，HttpServer 监听空闲端口；设置通过环境变量传入，释放时清除
/// </summary>
internal sealed class ClientHost : IDisposable
{
    private readonly string[] _keys;

    private ClientHost(IHost host, int port, string[] keys)
    {
        Host = host;
        BaseUrl = $"http://localhost:{port}";
        _keys = keys;
    }

    public IHost Host { get; }
    public string BaseUrl { get; }
    public HttpClient Http { get; } = new();

    public static async Task<ClientHost> StartAsync(params (string Key, string? Value)[] settings)
    {
        var port = FreePort();
        var all = settings.Append((Key: "HttpPort", Value: (string?)port.ToString())).ToArray();
        foreach (var (key, value) in all)
            Environment.SetEnvironmentVariable(key, value);

        var builder = new HostBuilder();
        Program.ConfigureServices(builder);
        var client = new ClientHost(builder.Build(), port, all.Select(s => s.Key).ToArray());
        await client.Host.Services.GetRequiredService<HttpServer>().StartAsync();
        return client;
    }

    public async Task<JObject> GetAsync(string path) => JObject.Parse(await Http.GetStringAsync(BaseUrl + path));

    public async Task<JObject> PostAsync(string path, object body)
    {
        var content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        var response = await Http.PostAsync(BaseUrl + path, content);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "printscan-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// 学校服务器替身，服务一个新的临时文件夹
    /// </summary>
    public static Portal StartPortal(out string root)
    {
        root = NewTempDir();
        return new Portal(FreePort(), root);
    }

    /// <summary>
    /// 写一张带条纹的图像文件
    /// </summary>
    public static void WriteImage(string path, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            for (var y = 0; y < height; y += 40)
                graphics.FillRectangle(Brushes.DarkBlue, 0, y, width, 20);
        }
        bitmap.Save(path, ImageFormat.Png);
    }

    public void Dispose()
    {
        Http.Dispose();
        Host.Dispose();
        foreach (var key in _keys)
            Environment.SetEnvironmentVariable(key, null);
    }
}
