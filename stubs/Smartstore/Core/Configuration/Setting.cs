// Stand-in for the host platform (Smartstore): settings (ISettings marker, Setting entity, ISettingFactory).
using System.ComponentModel.DataAnnotations;
using Smartstore.Domain;

namespace Smartstore.Core.Configuration
{
    /// <summary>Marker of a settings class: public properties stored as Setting rows named "TypeName.Property".</summary>
    public interface ISettings
    {
    }

    public class Setting : BaseEntity
    {
        [Required, StringLength(400)]
        public string Name { get; set; }

        public string Value { get; set; }

        public int StoreId { get; set; }
    }

    public interface ISettingFactory
    {
        /// <summary>A new T filled from the Setting rows (rows of storeId override rows of store 0).</summary>
        Task<T> LoadSettingsAsync<T>(int storeId = 0) where T : ISettings, new();

        Task<ISettings> LoadSettingsAsync(Type settingsType, int storeId = 0);

        /// <summary>Writes every public property of the settings as a Setting row of storeId.</summary>
        Task SaveSettingsAsync<T>(T settings, int storeId = 0) where T : ISettings;

        /// <summary>Deletes the Setting rows of T (all stores).</summary>
        Task<int> DeleteSettingsAsync<T>() where T : ISettings;

        /// <summary>True when at least one Setting row of T exists.</summary>
        Task<bool> SettingsExistAsync<T>(int storeId = 0) where T : ISettings;
    }
}
