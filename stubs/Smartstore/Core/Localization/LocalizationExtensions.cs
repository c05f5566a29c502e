// Stand-in for the host platform (Smartstore): GetLocalized() on entities.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Domain;

namespace Smartstore.Core.Localization
{
    public static class LocalizationExtensions
    {
        // HttpContextAccessor keeps the current context in a static AsyncLocal, so any instance sees it.
        private static readonly HttpContextAccessor _httpContextAccessor = new();

        /// <summary>The localized value in the working language, else the entity's own value.</summary>
        public static LocalizedValue<string> GetLocalized<T>(this T entity, Expression<Func<T, string>> keySelector, bool detectEmptyHtml = false)
            where T : BaseEntity
            => GetLocalized(entity, keySelector, 0, true, true, detectEmptyHtml);

        /// <summary>
        /// The localized value of the property for the language (0 = working language). Without one: the entity's own
        /// value if returnDefaultValue, else null. With ensureTwoPublishedLanguages and fewer than two published
        /// languages, the own value is returned directly.
        /// Outside of a request (no HttpContext) only the entity's own value is available.
        /// </summary>
        public static LocalizedValue<string> GetLocalized<T>(this T entity, Expression<Func<T, string>> keySelector, int languageId,
            bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true, bool detectEmptyHtml = false)
            where T : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            ArgumentNullException.ThrowIfNull(keySelector);

            var property = GetProperty(keySelector);
            var ownValue = property?.GetValue(entity) as string ?? (property == null ? keySelector.Compile()(entity) : null);

            var services = _httpContextAccessor.HttpContext?.RequestServices;
            string localized = null;

            if (services != null)
            {
                if (languageId <= 0)
                    languageId = services.GetService<IWorkContext>()?.WorkingLanguage?.Id ?? 0;

                var languageService = services.GetService<ILanguageService>();
                var lookup = !ensureTwoPublishedLanguages || (languageService != null && languageService.GetAllLanguages().Count > 1);

                if (lookup && languageId > 0 && property != null)
                {
                    localized = services.GetService<ILocalizedEntityService>()
                        ?.GetLocalizedValue(languageId, entity.Id, GetEntityName(entity), property.Name);

                    if (detectEmptyHtml && IsEmptyHtml(localized))
                        localized = null;
                }
            }

            if (!string.IsNullOrEmpty(localized))
                return new LocalizedValue<string>(localized, languageId, false);

            return new LocalizedValue<string>(returnDefaultValue ? ownValue : null, languageId, true);
        }

        /// <summary>The LocaleKeyGroup of an entity: its type name (the unproxied one for EF proxies).</summary>
        public static string GetEntityName(object entity)
        {
            var type = entity.GetType();
            if (type.Namespace == "Castle.Proxies" && type.BaseType != null)
                type = type.BaseType;
            return type.Name;
        }

        internal static string GetPropertyName<T>(Expression<Func<T, string>> keySelector)
            => GetProperty(keySelector)?.Name
               ?? throw new ArgumentException("The key selector must select a property, e.g. x => x.Title.", nameof(keySelector));

        private static PropertyInfo GetProperty<T>(Expression<Func<T, string>> keySelector)
        {
            var body = keySelector.Body;
            if (body is UnaryExpression u)
                body = u.Operand;
            return (body as MemberExpression)?.Member as PropertyInfo;
        }

        private static bool IsEmptyHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return true;
            var text = Regex.Replace(html, "<[^>]*>", string.Empty).Replace("&nbsp;", " ");
            return string.IsNullOrWhiteSpace(text) && !Regex.IsMatch(html, "<(img|iframe|video|object|embed|hr|input)\\b", RegexOptions.IgnoreCase);
        }
    }
}
