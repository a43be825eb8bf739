using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.BarionPayment;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Web;

namespace BarionPayment.Tests;

/// <summary>
/// The host example on a fresh database with the plug-in installed, the Barion and licence stand-ins
/// beside it, and browsers (cookie-keeping clients that don't follow redirects) for its users.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string PosKey = Barion.BarionStandIn.DefaultPosKey;
    public const string Payee = Barion.BarionStandIn.DefaultPayee;
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"barion-host-{Guid.NewGuid():N}.db");
    private WebApplication _barion;
    private readonly WebApplication _licence;

    private TestHost()
    {
        BarionUrl = $"http://127.0.0.1:{FreePort()}";
        Url = $"http://127.0.0.1:{FreePort()}";
        var licenceUrl = $"http://127.0.0.1:{FreePort()}";
        _barion = Barion.BarionStandIn.Build([$"--urls={BarionUrl}", $"--Barion:Url={BarionUrl}"]);
        _licence = Licence.LicenceStandIn.Build([$"--urls={licenceUrl}"]);
        App = HostApp.Build([$"--urls={Url}", $"--ConnectionStrings:Nop=Data Source={_file};Pooling=False", "--Host:StartStandIns=false",
            $"--Barion:Url={BarionUrl}", $"--Licence:Url={licenceUrl}"]);
    }

    public WebApplication App { get; }
    public string Url { get; }
    public string BarionUrl { get; }

    public static async Task<TestHost> StartAsync()
    {
        var host = new TestHost();
        await host._barion.StartAsync();
        await host._licence.StartAsync();
        await host.App.StartAsync();
        return host;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Stops the Barion stand-in: calls to it fail as a lost connection does.</summary>
    public async Task StopBarionAsync()
    {
        await _barion.StopAsync();
        await _barion.DisposeAsync();
        _barion = null;
    }

    /// <summary>Runs an action with the host's services, as a request of its own would.</summary>
    public async Task<T> WithAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = App.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task WithAsync(Func<IServiceProvider, Task> action) => WithAsync(async services => { await action(services); return 0; });

    public Task<T> SettingsAsync<T>() where T : Nop.Core.Configuration.ISettings, new()
        => WithAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<T>());

    /// <summary>Saves plug-in settings for all stores, as the admin's form would.</summary>
    public Task ConfigureAsync(Action<BarionPaymentSettings> change) => WithAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<BarionPaymentSettings>();
        settings.PosKey = PosKey;
        settings.Payee = Payee;
        change(settings);
        await settingService.SaveSettingAsync(settings);
    });

    public async Task<Browser> SignInAsync(string email)
    {
        var browser = new Browser(Url);
        await browser.PostAsync("/signin", ("email", email));
        return browser;
    }

    public Task<Browser> ShopperAsync() => SignInAsync(HostApp.ShopperEmail);

    public Task<Browser> AdminAsync() => SignInAsync(HostApp.AdminEmail);

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        if (_barion != null)
            await StopBarionAsync();
        await _licence.StopAsync();
        await _licence.DisposeAsync();
        File.Delete(_file);
    }
}

/// <summary>
/// A user's browser: keeps cookies, shows each answer, and follows redirects only when asked.
/// </summary>
public sealed class Browser(string url)
{
    private readonly HttpClient _client = new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
    {
        BaseAddress = new Uri(url)
    };

    public HttpResponseMessage Response { get; private set; }
    public string Body { get; private set; }
    public string Location => Response.Headers.Location is { } location ? new Uri(_client.BaseAddress, location).ToString() : null;

    private async Task<Browser> SendAsync(HttpRequestMessage request)
    {
        Response = await _client.SendAsync(request);
        Body = await Response.Content.ReadAsStringAsync();
        return this;
    }

    public Task<Browser> GetAsync(string path) => SendAsync(new HttpRequestMessage(HttpMethod.Get, path));

    public Task<Browser> PostAsync(string path, params (string Name, string Value)[] form)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)))
        });

    /// <summary>Follows the redirects of the last answer, the way a browser does.</summary>
    public async Task<Browser> FollowAsync()
    {
        for (var hops = 0; hops < 10 && Location != null; hops++)
            await GetAsync(Location);
        return this;
    }

    /// <summary>The text of the element with the id, e.g. &lt;b id="status"&gt;.</summary>
    public string Text(string id)
    {
        var match = Regex.Match(Body, $"id=\"{id}\"[^>]*>(.*?)</", RegexOptions.Singleline);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : null;
    }
}
