/*
 * Decides whether the Barion plug-in runs as registered, in its trial, or past its trial. A
 * non-blank serial number from the plug-in settings is posted to the licence server's "check"
 * action, and the answer is cached in _accepted for the life of the instance. Without an accepted
 * serial, the current UTC time is compared with the stored trial start plus TrialDays, which is
 * read once and cached in _trialEnd. Every failed server exchange adds a message to _errors, and
 * the latest raw exchange is kept in _debug for display.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Http;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.BarionPayment;

/// <summary>
/// The plug-in's licence check. A serial number counts only when the licence server accepts it;
/// without one the plug-in runs in a trial counted from its install, then the trial expires.
/// </summary>
public class TestDataPlugin
{
    /// <summary>
    /// Setting key for the trial start; the end is that value plus TrialDays, so a start at
    /// midnight of day 0 ends at midnight of day 30.
    /// </summary>
    public const string TrialStartKey = "melvevo.barion.trialstartutc";
    public const int TrialDays = 30;

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Only ever appended to in this class, so HasErrors reports any failure since the instance was
    /// built.
    /// </summary>
    private readonly List<string> _errors = new();
    private string _debug = "";
    /// <summary>
    /// Both caches use null for "not read yet"; _accepted also stays null when no serial number is
    /// stored.
    /// </summary>
    private DateTime? _trialEnd;
    private bool? _accepted;

    public TestDataPlugin(ISettingService settingService, IStoreContext storeContext, IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _settingService = settingService;
        _storeContext = storeContext;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    /// <summary>
    /// The serial number as stored now (it may have been saved during this request).
    /// </summary>
    private async Task<string> GetSerialNumberAsync() => (await _settingService.LoadSettingAsync<BarionPaymentSettings>()).SerialNumber;

    private async Task<DateTime> GetTrialEndAsync()
    {
        //no recorded install: no trial left
        _trialEnd ??= (await _settingService.GetSettingByKeyAsync<DateTime?>(TrialStartKey))?.AddDays(TrialDays) ?? DateTime.MinValue;
        return _trialEnd.Value;
    }

    /// <summary>
    /// Asks the licence server; true only when it answers that it accepts.
    /// </summary>
    private async Task<bool> AskServerAsync(string action)
    {
        // The action is appended after trimming trailing slashes, so a base ending in "/api/" with
        // action "check" posts to "/api/check".
        var url = _configuration["Licence:Url"];
        if (string.IsNullOrWhiteSpace(url))
        {
            _errors.Add("No licence server is configured.");
            return false;
        }

        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            // The serial number and store URL are read at call time, so a serial saved earlier in
            // the same request is sent.
            using var response = await client.PostAsJsonAsync(url.TrimEnd('/') + "/" + action,
                new { serialNumber = await GetSerialNumberAsync(), storeUrl = await GetStoreUrlAsync(), systemName = PluginLog.SystemName });
            var body = await response.Content.ReadAsStringAsync();
            _debug = $"Licence server {action}: HTTP {(int)response.StatusCode} {body}";
            // An empty body gives a null answer and falls through to the generic refusal; a
            // non-JSON body throws a Newtonsoft JsonReaderException, which the catch below
            // handles.
            var answer = string.IsNullOrWhiteSpace(body) ? null : Newtonsoft.Json.Linq.JObject.Parse(body);
            // A success status alone is not enough: a 200 with "accepted" false or missing counts
            // as a refusal, and its "message" field becomes the error when present.
            if (response.IsSuccessStatusCode && answer?.Value<bool?>("accepted") == true)
                return true;

            _errors.Add(answer?.Value<string>("message") ?? $"The licence server refused the request (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or Newtonsoft.Json.JsonException)
        {
            _debug = $"Licence server {action}: {exception}";
            _errors.Add("The licence server can't be reached: " + exception.Message);
        }

        return false;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // With ??= the server is asked at most once per instance until RefreshRegisterAsync clears
        // the cache; a blank serial skips the server entirely.
        if (!string.IsNullOrWhiteSpace(await GetSerialNumberAsync()))
            _accepted ??= await AskServerAsync("check");
        if (_accepted == true)
            return LicenseStatus.Registered;

        // The comparison is strict: at the exact end instant the status is already TrialExpired.
        return DateTime.UtcNow < await GetTrialEndAsync() ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Registered => "",
            LicenseStatus.Unregistered => $"Unregistered copy: the trial ends on {await GetTrialEndAsync():yyyy-MM-dd}. Enter a serial number on the configuration page.",
            _ => "The trial period of the Barion payment has ended: it can't be used until a serial number is registered."
        };
    }

    public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync()).Url;

    /// <summary>
    /// Blocks on the async read; with no recorded trial start the end is DateTime.MinValue and this
    /// returns "0001-01-01".
    /// </summary>
    public string GetTrialPeriodEnd() => GetTrialEndAsync().GetAwaiter().GetResult().ToString("yyyy-MM-dd");

    public bool HasErrors() => _errors.Any();

    public IList<string> GetErrors() => _errors;

    public string GetDebug() => _debug;

    /// <summary>
    /// The cached answer is cleared first, so a blank serial leaves _accepted null and the status
    /// falls back to the trial.
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        _accepted = null;
        if (!string.IsNullOrWhiteSpace(await GetSerialNumberAsync()))
            _accepted = await AskServerAsync("check");
    }

    /// <summary>
    /// Returns only the server's acceptance; it writes no setting and does not clear _trialEnd, so
    /// this instance's status is unchanged.
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync() => await AskServerAsync("extend-trial");
}
