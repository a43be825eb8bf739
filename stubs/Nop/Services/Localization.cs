// Stand-in of the host library (localization): written from the plug-in's calls.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using LinqToDB.Async;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Logging;

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public class LanguageService(IRepository<Language> languageRepository) : ILanguageService
    {
        public Task<Language> GetLanguageByIdAsync(int languageId) => languageRepository.GetByIdAsync(languageId);

        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) =>
            await languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync();
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null, bool returnDefaultValue = true)
            where TEntity : BaseEntity;
        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId,
            bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();
        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
            where TSettings : ISettings, new();
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct, Enum;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    /// <summary>Resources in LocaleStringResource (names kept lower case), localized values in LocalizedProperty.</summary>
    public partial class LocalizationService(IRepository<LocaleStringResource> resourceRepository,
        IRepository<LocalizedProperty> propertyRepository, IRepository<Setting> settingRepository, ILanguageService languageService,
        ISettingService settingService, IWorkContext workContext, ILogger logger) : ILocalizationService
    {
        private async Task<int> LanguageIdAsync(int? languageId) => languageId ?? (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, await LanguageIdAsync(null));

        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? "").Trim().ToLowerInvariant();
            var resource = await resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == key && r.LanguageId == languageId);
            if (resource != null)
                return resource.ResourceValue;
            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;
            if (logIfNotFound)
                await logger.WarningAsync($"Resource string ({resourceKey}) is not found. Language ID = {languageId}");
            return returnEmptyIfNotFound ? "" : resourceKey;
        }

        /// <summary>The stored setting for the key and store (store 0 when the store has none).</summary>
        private async Task<Setting> GetSettingAsync(string key, int storeId) =>
            (await settingRepository.Table.Where(s => s.Name == key && (s.StoreId == storeId || s.StoreId == 0)).ToListAsync())
            .OrderByDescending(s => s.StoreId).FirstOrDefault();

        private async Task<string> LocalizedValueAsync(int entityId, int languageId, string keyGroup, string key) =>
            (await propertyRepository.Table.FirstOrDefaultAsync(p =>
                p.EntityId == entityId && p.LanguageId == languageId && p.LocaleKeyGroup == keyGroup && p.LocaleKey == key))?.LocaleValue;

        /// <summary>
        /// This stub has no ensureTwoPublishedLanguages flag and always reads a stored localized
        /// value. nopCommerce's GetLocalizedAsync takes that flag, true by default, and skips the
        /// lookup unless at least two languages are published. A selector whose body is not a
        /// property throws InvalidCastException here, where nopCommerce throws ArgumentException.
        /// </summary>
        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null,
            bool returnDefaultValue = true) where TEntity : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            var member = (PropertyInfo)((MemberExpression)keySelector.Body).Member;
            var value = await LocalizedValueAsync(entity.Id, await LanguageIdAsync(languageId), typeof(TEntity).Name, member.Name);
            if (!string.IsNullOrEmpty(value))
                return (TPropType)ValueConverter.FromStoredString(value, typeof(TPropType));
            return returnDefaultValue ? keySelector.Compile()(entity) : default;
        }

        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId,
            bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
        {
            // With no stored setting, this stub returns the property of the given settings object
            // (or null if returnDefaultValue is false), whereas nopCommerce returns null. The
            // localized value is looked up with the settings type name as key group and the
            // property name as key. nopCommerce instead treats it as the Value property of the
            // Setting entity.
            var setting = await GetSettingAsync(SettingService.Key(keySelector), storeId);
            if (setting == null)
                return returnDefaultValue ? keySelector.Compile()(settings) : null;
            if (ensureTwoPublishedLanguages && (await languageService.GetAllLanguagesAsync()).Count < 2)
                return returnDefaultValue ? setting.Value : null;
            var value = await LocalizedValueAsync(setting.Id, languageId, typeof(TSettings).Name, ((MemberExpression)keySelector.Body).Member.Name);
            return !string.IsNullOrEmpty(value) ? value : returnDefaultValue ? setting.Value : null;
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
            where TSettings : ISettings, new()
        {
            var key = SettingService.Key(keySelector);
            // If store 0 has no setting for the key, this stub first saves the settings object's
            // current value and then stores the localized text. nopCommerce returns without saving
            // anything in that case.
            var setting = await GetSettingAsync(key, 0);
            if (setting == null)
            {
                await settingService.SaveSettingAsync(settings, keySelector);
                setting = await GetSettingAsync(key, 0);
            }

            var group = typeof(TSettings).Name;
            var name = ((MemberExpression)keySelector.Body).Member.Name;
            var property = await propertyRepository.Table.FirstOrDefaultAsync(p =>
                p.EntityId == setting.Id && p.LanguageId == languageId && p.LocaleKeyGroup == group && p.LocaleKey == name);
            if (string.IsNullOrWhiteSpace(value))
            {
                if (property != null)
                    await propertyRepository.DeleteAsync(property);
            }
            else if (property == null)
                await propertyRepository.InsertAsync(new LocalizedProperty { EntityId = setting.Id, LanguageId = languageId, LocaleKeyGroup = group, LocaleKey = name, LocaleValue = value });
            else
            {
                property.LocaleValue = value;
                await propertyRepository.UpdateAsync(property);
            }
        }

        [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])")]
        private static partial Regex WordBoundary();

        /// <summary>Resource "Enums.{full type name}.{value}", else the value's name split into words.</summary>
        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct, Enum
        {
            var text = await GetResourceAsync($"Enums.{typeof(TEnum).FullName}.{enumValue}", await LanguageIdAsync(languageId), false, "", true);
            return string.IsNullOrEmpty(text) ? WordBoundary().Replace(enumValue.ToString(), " ") : text;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languages = languageId.HasValue
                ? new[] { languageId.Value }
                : (await languageService.GetAllLanguagesAsync(true)).Select(l => l.Id).ToArray();
            foreach (var id in languages)
            foreach (var (name, value) in resources)
            {
                var key = name.Trim().ToLowerInvariant();
                var resource = await resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == key && r.LanguageId == id);
                if (resource == null)
                    await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = key, ResourceValue = value });
                else
                {
                    resource.ResourceValue = value;
                    await resourceRepository.UpdateAsync(resource);
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            var prefix = (resourceNamePrefix ?? "").Trim().ToLowerInvariant();
            foreach (var resource in await resourceRepository.Table.Where(r => r.ResourceName.StartsWith(prefix)).ToListAsync())
                await resourceRepository.DeleteAsync(resource);
        }
    }
}

namespace Nop.Services
{
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Nop.Core.Infrastructure;
    using Nop.Services.Localization;

    public static class EnumExtensions
    {
        /// <summary>The enum's values as a select list (value: the number, text: the localized name).</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
                items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));
            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
                markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}
