// Stand-in for the nopCommerce host: settings, localization, logging, languages, stores and caching of settings.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
    }

    public interface ISettingService
    {
        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new();
        Task ClearCacheAsync();
    }

    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
        {
            _settingRepository = settingRepository;
            _staticCacheManager = staticCacheManager;
        }

        private Task<Dictionary<string, List<Setting>>> GetAllSettingsDictionaryAsync() =>
            _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, () =>
                _settingRepository.Table.GroupBy(s => s.Name.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.ToList()));

        private static IEnumerable<PropertyInfo> SettingProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        /// <summary>
        /// Types with no string converter fall back to JSON here. nopCommerce has no such fallback,
        /// and its LoadSettingAsync leaves those properties at their default.
        /// </summary>
        private static object FromString(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            var converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromInvariantString(value);
            return JsonConvert.DeserializeObject(value, type);
        }

        /// <summary>
        /// Values whose type cannot convert both to and from string are stored as JSON here, where
        /// nopCommerce's SaveSettingAsync skips such properties.
        /// </summary>
        private static string ToSettingString(object value)
        {
            if (value == null || value is string)
                return (string)value ?? string.Empty;
            var converter = TypeDescriptor.GetConverter(value.GetType());
            if (converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string)))
                return converter.ConvertToInvariantString(value);
            return JsonConvert.SerializeObject(value);
        }

        public async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            if (!(await GetAllSettingsDictionaryAsync()).TryGetValue(key.Trim().ToLowerInvariant(), out var settings))
                return null;
            var setting = settings.FirstOrDefault(s => s.StoreId == storeId);
            if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
                setting = settings.FirstOrDefault(s => s.StoreId == 0);
            return setting;
        }

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = await GetSettingAsync(key, storeId, loadSharedValueIfNotFound);
            return setting == null ? defaultValue : (T)FromString(setting.Value, typeof(T));
        }

        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true) =>
            await SetSettingAsync(key, ToSettingString(value), storeId, clearCache);

        private async Task SetSettingAsync(string key, string value, int storeId, bool clearCache)
        {
            key = key.Trim().ToLowerInvariant();
            var setting = _settingRepository.Table.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
            else
            {
                setting.Value = value;
                await _settingRepository.UpdateAsync(setting);
            }
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in SettingProperties(type))
            {
                var setting = await GetSettingAsync(type.Name + "." + property.Name, storeId, true);
                if (setting == null)
                    continue;
                try
                {
                    property.SetValue(settings, FromString(setting.Value, property.PropertyType));
                }
                catch (Exception exc) when (exc is FormatException or NotSupportedException or JsonException or ArgumentException)
                {
                    // a value that no longer fits the property keeps the property's default
                }
            }
            return (ISettings)settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                await SetSettingAsync(typeof(T).Name + "." + property.Name, ToSettingString(property.GetValue(settings)), storeId, false);
            await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            await SetSettingAsync(GetSettingKey(settings, keySelector), ToSettingString(keySelector.Compile()(settings)), storeId, clearCache);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            await GetSettingAsync(GetSettingKey(settings, keySelector), storeId) != null;

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await _settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
            await ClearCacheAsync();
        }

        public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = GetSettingKey(settings, keySelector).ToLowerInvariant();
            await _settingRepository.DeleteAsync(s => s.Name == key && s.StoreId == storeId);
            await ClearCacheAsync();
        }

        public string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new()
        {
            if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
                throw new ArgumentException($"Expression '{keySelector}' does not name a property.");
            return (typeof(TSettings).Name + "." + property.Name).ToLowerInvariant();
        }

        public Task ClearCacheAsync() => _staticCacheManager.RemoveByPrefixAsync("Nop.setting.");
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task InsertLanguageAsync(Language language);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        /// <summary>
        /// storeId is ignored in this stub, whereas nopCommerce drops languages not mapped to that
        /// store when storeId is above 0.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            Task.FromResult<IList<Language>>(_languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToList());

        public Task<Language> GetLanguageByIdAsync(int languageId) => _languageRepository.GetByIdAsync(languageId);

        public Task InsertLanguageAsync(Language language) => _languageRepository.InsertAsync(language);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();
        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new();
    }

    public class LocalizationService : ILocalizationService
    {
        private const string SettingKeyGroup = "Setting";

        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        private readonly ILanguageService _languageService;
        private readonly ISettingService _settingService;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<LocalizedProperty> localizedPropertyRepository,
            ILanguageService languageService, ISettingService settingService, IWorkContext workContext)
        {
            _resourceRepository = resourceRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
            _languageService = languageService;
            _settingService = settingService;
            _workContext = workContext;
        }

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        /// <summary>
        /// logIfNotFound is ignored, so a missing resource is never logged here, whereas
        /// nopCommerce writes a warning to the log when the flag is set.
        /// </summary>
        public Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? string.Empty).Trim();
            var resource = _resourceRepository.Table.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (resource != null)
                return Task.FromResult(resource.ResourceValue);
            if (!string.IsNullOrEmpty(defaultValue))
                return Task.FromResult(defaultValue);
            return Task.FromResult(returnEmptyIfNotFound ? string.Empty : key);
        }

        private async Task<IList<int>> LanguageIdsAsync(int? languageId) =>
            languageId.HasValue ? new List<int> { languageId.Value } : (await _languageService.GetAllLanguagesAsync(true)).Select(l => l.Id).ToList();

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var id in await LanguageIdsAsync(languageId))
            {
                var existing = _resourceRepository.Table.Where(r => r.LanguageId == id).ToDictionary(r => r.ResourceName, StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in resources)
                {
                    if (existing.TryGetValue(name, out var resource))
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                    else
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var names = new HashSet<string>(resourceNames, StringComparer.OrdinalIgnoreCase);
            await _resourceRepository.DeleteAsync(r => (!languageId.HasValue || r.LanguageId == languageId) && names.Contains(r.ResourceName));
        }

        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
        {
            var key = _settingService.GetSettingKey(settings, keySelector);
            var defaultValue = returnDefaultValue ? keySelector.Compile()(settings) : null;
            if (ensureTwoPublishedLanguages && (await _languageService.GetAllLanguagesAsync()).Count < 2)
                return defaultValue;
            var setting = await _settingService.GetSettingAsync(key, storeId, true);
            if (setting == null)
                return defaultValue;
            var localized = _localizedPropertyRepository.Table.FirstOrDefault(p => p.EntityId == setting.Id && p.LanguageId == languageId
                && p.LocaleKeyGroup == SettingKeyGroup && p.LocaleKey == key)?.LocaleValue;
            return string.IsNullOrEmpty(localized) ? defaultValue : localized;
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new()
        {
            var key = _settingService.GetSettingKey(settings, keySelector);
            var setting = await _settingService.GetSettingAsync(key);
            if (setting == null)
                return;
            var property = _localizedPropertyRepository.Table.FirstOrDefault(p => p.EntityId == setting.Id && p.LanguageId == languageId
                && p.LocaleKeyGroup == SettingKeyGroup && p.LocaleKey == key);
            if (string.IsNullOrEmpty(value))
            {
                if (property != null)
                    await _localizedPropertyRepository.DeleteAsync(property);
            }
            else if (property == null)
                await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
                { EntityId = setting.Id, LanguageId = languageId, LocaleKeyGroup = SettingKeyGroup, LocaleKey = key, LocaleValue = value });
            else
            {
                property.LocaleValue = value;
                await _localizedPropertyRepository.UpdateAsync(property);
            }
        }
    }
}

namespace Nop.Services.Extensions
{
    public static class EnumExtensions
    {
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var languageId = (await EngineContext.Current.Resolve<IWorkContext>().GetWorkingLanguageAsync())?.Id ?? 0;
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
            {
                var id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (valuesToExclude?.Contains(id) == true)
                    continue;
                var name = value.ToString();
                // A missing resource falls back to the raw enum member name here, whereas
                // nopCommerce splits a camel-case name into separate words.
                var text = useLocalization
                    ? await localizationService.GetResourceAsync($"Enums.{typeof(TEnum).FullName}.{name}", languageId, false, name)
                    : name;
                items.Add(new SelectListItem { Value = id.ToString(CultureInfo.InvariantCulture), Text = text });
            }
            return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : null);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
        Task<IList<Log>> GetAllLogsAsync();
        Task ClearLogAsync();
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;
        private readonly IWebHelper _webHelper;

        public DefaultLogger(IRepository<Log> logRepository, IWebHelper webHelper)
        {
            _logRepository = logRepository;
            _webHelper = webHelper;
        }

        public async Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            var log = new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                IpAddress = _webHelper.GetCurrentIpAddress(),
                CustomerId = customer?.Id,
                PageUrl = _webHelper.GetThisPageUrl(true),
                CreatedOnUtc = DateTime.UtcNow
            };
            await _logRepository.InsertAsync(log);
            return log;
        }

        private Task WriteAsync(LogLevel level, string message, Exception exception, Customer customer) =>
            InsertLogAsync(level, message, exception?.ToString() ?? string.Empty, customer);

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => WriteAsync(LogLevel.Information, message, exception, customer);
        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => WriteAsync(LogLevel.Warning, message, exception, customer);
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => WriteAsync(LogLevel.Error, message, exception, customer);

        public Task<IList<Log>> GetAllLogsAsync() =>
            Task.FromResult<IList<Log>>(_logRepository.Table.OrderByDescending(l => l.Id).ToList());

        public Task ClearLogAsync() => _logRepository.DeleteAsync(l => true);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
        Task InsertStoreAsync(Store store);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public Task<IList<Store>> GetAllStoresAsync() =>
            Task.FromResult<IList<Store>>(_storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList());

        public Task<Store> GetStoreByIdAsync(int storeId) => storeId == 0 ? Task.FromResult<Store>(null) : _storeRepository.GetByIdAsync(storeId);
        public Task InsertStoreAsync(Store store) => _storeRepository.InsertAsync(store);
    }
}
