// Stand-in of the host library (settings): written from the plug-in's calls.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB.Async;
using Newtonsoft.Json;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Helpers;

namespace Nop.Services.Helpers
{
    /// <summary>Invariant conversion of stored values (settings, generic attributes); complex types as JSON.</summary>
    public static class ValueConverter
    {
        public static string ToStoredString(object value) => value switch
        {
            null => null,
            string s => s,
            Enum e => e.ToString(),
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IEnumerable<string> list => string.Join(",", list),
            IConvertible c => c.ToString(CultureInfo.InvariantCulture),
            Guid g => g.ToString(),
            _ => JsonConvert.SerializeObject(value)
        };

        public static object FromStoredString(string value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null || (underlying != null && value.Length == 0))
                return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            type = underlying ?? type;
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(Guid)) return Guid.Parse(value);
            if (type == typeof(DateTime)) return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type.IsAssignableFrom(typeof(List<string>)))
                return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(value, type);
        }
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        ISettings LoadSetting(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings in the Setting table under "typename.propertyname" (lower case); a store's value overrides store 0.</summary>
    public class SettingService(IRepository<Setting> settingRepository, IStaticCacheManager cache) : ISettingService
    {
        internal static string Key(Type type, string propertyName) => (type.Name + "." + propertyName).ToLowerInvariant();

        internal static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            keySelector.Body is MemberExpression { Member: PropertyInfo property }
                ? Key(typeof(T), property.Name)
                : throw new ArgumentException("Expression must select a property", nameof(keySelector));

        private IDictionary<string, List<Setting>> AllSettings() =>
            cache.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, () =>
                    settingRepository.Table.ToList().GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.ToList()))
                .GetAwaiter().GetResult();

        private Setting GetSetting(string key, int storeId, bool loadShared)
        {
            if (!AllSettings().TryGetValue(key.ToLowerInvariant(), out var settings))
                return null;
            return settings.FirstOrDefault(s => s.StoreId == storeId) ?? (loadShared && storeId > 0 ? settings.FirstOrDefault(s => s.StoreId == 0) : null);
        }

        public ISettings LoadSetting(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
            {
                var setting = GetSetting(Key(type, property.Name), storeId, true);
                if (setting == null)
                    continue;
                try
                {
                    property.SetValue(settings, ValueConverter.FromStoredString(setting.Value, property.PropertyType));
                }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or JsonException or OverflowException)
                {
                    // a value that doesn't convert keeps the class default
                }
            }
            return settings;
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            Task.FromResult((T)LoadSetting(typeof(T), storeId));

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = string.IsNullOrWhiteSpace(key) ? null : GetSetting(key.Trim(), storeId, loadSharedValueIfNotFound);
            return Task.FromResult(setting == null ? defaultValue : (T)ValueConverter.FromStoredString(setting.Value, typeof(T)));
        }

        public Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true) =>
            StoreAsync(key.Trim(), ValueConverter.ToStoredString(value), storeId, clearCache);

        private async Task StoreAsync(string key, string value, int storeId, bool clearCache)
        {
            key = key.ToLowerInvariant();
            var setting = await settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
            if (setting == null)
                await settingRepository.InsertAsync(new Setting { Name = key, Value = value ?? "", StoreId = storeId });
            else
            {
                setting.Value = value ?? "";
                await settingRepository.UpdateAsync(setting);
            }
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
                await StoreAsync(Key(typeof(T), property.Name), ValueConverter.ToStoredString(property.GetValue(settings)), storeId, false);
            await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new() =>
            await StoreAsync(Key(keySelector), ValueConverter.ToStoredString(keySelector.Compile()(settings)), storeId, clearCache);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore,
            int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
            {
                var key = Key(keySelector);
                var stored = await settingRepository.Table.Where(s => s.Name == key && s.StoreId == storeId).ToListAsync();
                foreach (var setting in stored)
                    await settingRepository.DeleteAsync(setting);
                if (clearCache)
                    await ClearCacheAsync();
            }
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new()
        {
            var key = Key(keySelector);
            return await settingRepository.Table.AnyAsync(s => s.Name == key && s.StoreId == storeId);
        }

        /// <summary>
        /// Deletes every key that starts with the lower-cased type name and a dot, including keys
        /// that match no property of T. nopCommerce deletes only the keys built from T's own
        /// properties, one key per property.
        /// </summary>
        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = (typeof(T).Name + ".").ToLowerInvariant();
            foreach (var setting in await settingRepository.Table.Where(s => s.Name.StartsWith(prefix)).ToListAsync())
                await settingRepository.DeleteAsync(setting);
            await ClearCacheAsync();
        }

        public Task ClearCacheAsync() => cache.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }
}
