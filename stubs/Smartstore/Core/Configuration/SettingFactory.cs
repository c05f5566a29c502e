// Stand-in for the host platform (Smartstore): the settings store over the Setting table.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Smartstore.Core.Data;

namespace Smartstore.Core.Configuration
{
    public class SettingFactory : ISettingFactory
    {
        private readonly IDbContextFactory<SmartDbContext> _dbFactory;

        public SettingFactory(IDbContextFactory<SmartDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public async Task<T> LoadSettingsAsync<T>(int storeId = 0) where T : ISettings, new()
            => (T)await LoadSettingsAsync(typeof(T), storeId);

        public async Task<ISettings> LoadSettingsAsync(Type settingsType, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(settingsType);
            var prefix = settingsType.Name + ".";

            await using var db = await _dbFactory.CreateDbContextAsync();
            var rows = await db.Settings.AsNoTracking()
                .Where(x => x.Name.StartsWith(prefix) && (x.StoreId == 0 || x.StoreId == storeId))
                .ToListAsync();

            // Store-specific rows win over rows of store 0.
            var values = rows
                .OrderBy(x => x.StoreId == storeId && storeId != 0 ? 1 : 0)
                .GroupBy(x => x.Name.Substring(prefix.Length), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);

            foreach (var prop in GetProperties(settingsType))
            {
                if (values.TryGetValue(prop.Name, out var raw) && TryConvertFrom(raw, prop.PropertyType, out var value))
                    prop.SetValue(settings, value);
            }

            return settings;
        }

        public async Task SaveSettingsAsync<T>(T settings, int storeId = 0) where T : ISettings
        {
            Guard.NotNull(settings, nameof(settings));

            var type = settings.GetType();
            var prefix = type.Name + ".";

            await using var db = await _dbFactory.CreateDbContextAsync();
            var rows = await db.Settings
                .Where(x => x.Name.StartsWith(prefix) && x.StoreId == storeId)
                .ToListAsync();

            foreach (var prop in GetProperties(type))
            {
                var name = prefix + prop.Name;
                var str = ConvertTo(prop.GetValue(settings), prop.PropertyType);
                var row = rows.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    db.Settings.Add(new Setting { Name = name, Value = str, StoreId = storeId });
                }
                else if (row.Value != str)
                {
                    row.Value = str;
                }
            }

            await db.SaveChangesAsync();
        }

        public async Task<int> DeleteSettingsAsync<T>() where T : ISettings
        {
            var prefix = typeof(T).Name + ".";
            await using var db = await _dbFactory.CreateDbContextAsync();
            var rows = await db.Settings.Where(x => x.Name.StartsWith(prefix)).ToListAsync();
            db.Settings.RemoveRange(rows);
            return await db.SaveChangesAsync();
        }

        public async Task<bool> SettingsExistAsync<T>(int storeId = 0) where T : ISettings
        {
            var prefix = typeof(T).Name + ".";
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Settings.AnyAsync(x => x.Name.StartsWith(prefix) && x.StoreId == storeId);
        }

        private static IEnumerable<PropertyInfo> GetProperties(Type type)
            => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.SetMethod.IsPublic);

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid);
        }

        internal static string ConvertTo(object value, Type type)
        {
            if (value == null)
                return null;

            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string))
                return (string)value;
            if (t == typeof(DateTime))
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (t == typeof(DateTimeOffset))
                return ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture);
            if (IsSimple(t))
                return TypeDescriptor.GetConverter(t).ConvertToInvariantString(value);

            return JsonConvert.SerializeObject(value);
        }

        internal static bool TryConvertFrom(string raw, Type type, out object value)
        {
            value = null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (raw == null)
                    return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
                if (t == typeof(string))
                {
                    value = raw;
                    return true;
                }
                if (raw.Length == 0 && Nullable.GetUnderlyingType(type) != null)
                    return true;
                if (t == typeof(DateTime))
                {
                    value = DateTime.Parse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    return true;
                }
                if (IsSimple(t))
                {
                    value = TypeDescriptor.GetConverter(t).ConvertFromInvariantString(raw);
                    return true;
                }

                value = JsonConvert.DeserializeObject(raw, type);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
