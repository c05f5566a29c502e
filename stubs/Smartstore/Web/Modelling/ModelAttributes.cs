// Stand-in for the host platform (Smartstore): LocalizedDisplay / AdditionalMetadata attributes and the metadata provider that applies them.
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Localization;

namespace Smartstore.Web.Modelling
{
    /// <summary>
    /// Display name given as a resource key. On a class it sets the prefix; on a member, "*Xyz" expands to prefix + "Xyz".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class LocalizedDisplayAttribute : DisplayNameAttribute
    {
        public LocalizedDisplayAttribute(string name) : base(name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The resource key, with a leading "*" expanded to the class-level prefix of <paramref name="containerType"/>.</summary>
        public string GetResourceKey(Type containerType)
        {
            if (Name == null || !Name.StartsWith('*'))
                return Name;

            var prefix = containerType?.GetCustomAttribute<LocalizedDisplayAttribute>(true)?.Name ?? string.Empty;
            return prefix + Name[1..];
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
    public sealed class AdditionalMetadataAttribute : Attribute
    {
        public AdditionalMetadataAttribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    /// <summary>
    /// MVC metadata provider: labels of [LocalizedDisplay] members resolve through the current request's localizer
    /// (evaluated per render, so the working language applies); [AdditionalMetadata] fills ModelMetadata.AdditionalValues.
    /// </summary>
    public class SmartDisplayMetadataProvider : IDisplayMetadataProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public SmartDisplayMetadataProvider(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            foreach (var additional in context.Attributes.OfType<AdditionalMetadataAttribute>())
            {
                context.DisplayMetadata.AdditionalValues[additional.Name] = additional.Value;
            }

            if (context.Key.MetadataKind == ModelMetadataKind.Type)
                return;

            var attr = context.Attributes.OfType<LocalizedDisplayAttribute>().FirstOrDefault();
            if (attr == null)
                return;

            var key = attr.GetResourceKey(context.Key.ContainerType);
            context.DisplayMetadata.DisplayName = () =>
            {
                var services = _httpContextAccessor.HttpContext?.RequestServices;
                var localizer = services?.GetService<Localizer>();
                return localizer != null ? localizer(key).Value : key;
            };
        }
    }
}
