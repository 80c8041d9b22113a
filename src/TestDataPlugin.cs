/*
 * Decides the plug-in's licence state from two parts: a 30-day trial whose start is kept as a
 * setting and created on first use, and a serial number from SwishPaymentSettings that is posted
 * to a licence server. GetLicenseStatusAsync reads the trial end first. It then uses the
 * process-wide Checked answer for the serial, or asks the server, and reports TrialExpired
 * whenever the result isn't Registered and the trial has passed. Every server call goes through
 * PostAsync, which appends requests and responses to a debug buffer and collects readable errors
 * per instance, so HasErrors, GetErrors and GetDebug reflect only this instance's calls.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.SwishPayment;

/// <summary>
/// The licence check: a trial that starts with the install, or a serial number the licence server confirms.
/// </summary>
public class TestDataPlugin
{
    /// <summary>
    /// Trial length in days, added to the stored start: a trial started at noon UTC ends at noon
    /// UTC thirty days later.
    /// </summary>
    private const int TrialDays = 30;
    /// <summary>
    /// Setting key whose value is the trial start as a round-trip ("o") string, written by
    /// GetTrialEndAsync and RenewTrialPeriodAsync.
    /// </summary>
    private const string TrialStartKey = "swishpayment.trialstartutc";
    /// <summary>
    /// Configuration key, read as section SwishPayment and entry LicenseServerUrl, for the server's
    /// base address; PostAsync appends the action name to it.
    /// </summary>
    private const string LicenseServerUrlKey = "SwishPayment:LicenseServerUrl";
    /// <summary>
    /// The status name is appended to this prefix, so Unregistered looks up the resource ending in
    /// "Licence.Unregistered".
    /// </summary>
    private const string MessageResourcePrefix = "MelveVo.Plugin.Payments.SwishPayment.Licence.";

    /// <summary>
    /// One client is shared by all instances; a call taking over 15 seconds is cancelled and
    /// reaches PostAsync's catch as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // the licence server's answer for each serial number asked in this process
    private static readonly ConcurrentDictionary<string, LicenseStatus> Checked = new();

    private readonly IConfiguration _configuration;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();
    /// <summary>
    /// Once GetTrialEndAsync or RenewTrialPeriodAsync sets it, later calls on this instance don't
    /// reread the setting.
    /// </summary>
    private DateTime? _trialStart;

    public TestDataPlugin(IConfiguration configuration,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _configuration = configuration;
        _localizationService = localizationService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // Reading the trial end first also fills _trialStart, which GetTrialPeriodEnd and the
        // licence message need, and saves a new start when none is stored yet.
        var trialEnd = await GetTrialEndAsync();
        var serialNumber = await GetSerialNumberAsync();
        // No serial means Unregistered without any server call; a serial already answered in this
        // process reuses that answer, and otherwise the server is asked and its answer is
        // remembered.
        var status = string.IsNullOrEmpty(serialNumber)
            ? LicenseStatus.Unregistered
            : Checked.TryGetValue(serialNumber, out var checkedStatus) ? checkedStatus : await CheckSerialNumberAsync(serialNumber);

        // Any status but Registered becomes TrialExpired once the trial end has passed, for
        // example BadSerialNumber on day 31; during the trial the status is returned unchanged.
        if (status != LicenseStatus.Registered && DateTime.UtcNow > trialEnd)
            return LicenseStatus.TrialExpired;

        return status;
    }

    /// <summary>
    /// A message for every status but a valid licence; empty when licensed.
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        if (status == LicenseStatus.Registered)
            return string.Empty;

        // The localized text is used as a format string whose {0} receives the trial end, which
        // the status call above has already loaded.
        return string.Format(await _localizationService.GetResourceAsync(MessageResourcePrefix + status), GetTrialPeriodEnd());
    }

    public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync()).Url;

    /// <summary>
    /// End of the trial, known once the status has been asked for.
    /// </summary>
    public string GetTrialPeriodEnd() =>
        _trialStart?.AddDays(TrialDays).ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? string.Empty;

    public bool HasErrors() => _errors.Any();

    /// <summary>
    /// The live list is returned, so callers see errors added later and changes they make affect
    /// this instance.
    /// </summary>
    public IList<string> GetErrors() => _errors;

    public string GetDebug() => _debug.ToString();

    /// <summary>
    /// Asks the licence server again about the saved serial number.
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var serialNumber = await GetSerialNumberAsync();
        // The new answer overwrites the one in Checked, so the next status request uses it;
        // without a serial nothing is sent.
        if (!string.IsNullOrEmpty(serialNumber))
            await CheckSerialNumberAsync(serialNumber);
    }

    /// <summary>
    /// Asks the licence server for a new trial period; true when it grants one.
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        // Reading the trial end also creates a start if none is stored, so a trialEnd value is
        // always sent.
        var trialEnd = await GetTrialEndAsync();
        var (statusCode, _) = await PostAsync("trial", new
        {
            storeUrl = await GetStoreUrlAsync(),
            systemName = PluginLog.SystemName,
            version = PluginLog.ReleaseVersion,
            trialEnd
        });
        // Any 2xx answer grants a new trial; a non-2xx answer, or code 0 for an unconfigured or
        // unreachable server, returns false and keeps the old start.
        if (statusCode is < 200 or > 299)
            return false;

        // The new trial runs TrialDays from this moment and is saved in round-trip form, so
        // GetTrialEndAsync on a later instance parses it back.
        _trialStart = DateTime.UtcNow;
        await _settingService.SetSettingAsync(TrialStartKey, _trialStart.Value.ToString("o", CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// The serial is trimmed, so surrounding spaces don't create a separate Checked entry; a
    /// missing serial stays null.
    /// </summary>
    private async Task<string> GetSerialNumberAsync() =>
        (await _settingService.LoadSettingAsync<SwishPaymentSettings>()).SerialNumber?.Trim();

    private async Task<DateTime> GetTrialEndAsync()
    {
        // Only the first call per instance reads the setting.
        if (_trialStart == null)
        {
            var stored = await _settingService.GetSettingByKeyAsync<string>(TrialStartKey);
            // RoundtripKind keeps a UTC value written with "o" as UTC instead of converting it to
            // local time, so the comparison with DateTime.UtcNow is not shifted.
            if (DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start))
                _trialStart = start;
            else
            {
                // A missing or unreadable setting starts the trial now and saves it, so the first
                // status request on a fresh install begins the thirty days.
                _trialStart = DateTime.UtcNow;
                await _settingService.SetSettingAsync(TrialStartKey, _trialStart.Value.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        return _trialStart.Value.AddDays(TrialDays);
    }

    private async Task<LicenseStatus> CheckSerialNumberAsync(string serialNumber)
    {
        var (statusCode, body) = await PostAsync("register", new
        {
            serialNumber,
            storeUrl = await GetStoreUrlAsync(),
            systemName = PluginLog.SystemName,
            version = PluginLog.ReleaseVersion
        });

        LicenseStatus status;
        // A 2xx answer's JSON "status" field is parsed as a LicenseStatus name, and a missing
        // body, field or unknown name gives ContactToSupport; a 4xx code gives BadSerialNumber;
        // any other code, including 0, gives ContactToSupport.
        if (statusCode is >= 200 and <= 299)
            status = Enum.TryParse<LicenseStatus>((string)body?["status"], out var answered) ? answered : LicenseStatus.ContactToSupport;
        else
            status = statusCode is >= 400 and < 500 ? LicenseStatus.BadSerialNumber : LicenseStatus.ContactToSupport;

        // Every outcome is remembered for the serial, including ContactToSupport after a network
        // failure, so GetLicenseStatusAsync won't ask again in this process until
        // RefreshRegisterAsync does.
        Checked[serialNumber] = status;
        return status;
    }

    /// <summary>
    /// Posts to the licence server; the status code is 0 when it could not be reached.
    /// </summary>
    private async Task<(int statusCode, JObject body)> PostAsync(string action, object request)
    {
        // Without a base address no request is made: the error is recorded and code 0 takes the
        // same path as an unreachable server.
        var baseUrl = _configuration[LicenseServerUrlKey];
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            _errors.Add($"The licence server address ({LicenseServerUrlKey}) is not configured.");
            return (0, null);
        }

        // Trailing slashes are trimmed so that a base ending in "/" still gets exactly one slash
        // before the action.
        var url = baseUrl.TrimEnd('/') + "/" + action;
        var json = JsonConvert.SerializeObject(request);
        _debug.AppendLine($"Licence server request: POST {url} {json}");
        try
        {
            using var response = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"Licence server response: {(int)response.StatusCode} {text}");

            // A body that isn't a JSON object leaves body null instead of failing, so the error
            // text and the status parsing fall back accordingly.
            JObject body = null;
            try { body = JObject.Parse(text); } catch (JsonException) { }

            // A non-2xx answer records an error using the JSON "error" field, or else the raw
            // text, but the code and body are still returned so CheckSerialNumberAsync can tell
            // 4xx from other failures.
            if (!response.IsSuccessStatusCode)
                _errors.Add($"The licence server refused the request ({(int)response.StatusCode}): {(string)body?["error"] ?? text}");

            return ((int)response.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only connection failures and timeouts are caught and turned into code 0; any other
            // exception propagates to the caller.
            _debug.AppendLine($"Licence server error: {ex}");
            _errors.Add($"The licence server could not be reached: {ex.Message}");
            return (0, null);
        }
    }
}
