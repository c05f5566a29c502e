// Stand-in for the host platform (Smartstore): the result of T(...) and the Localizer delegate.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;

namespace Smartstore.Core.Localization
{
    /// <summary>Looks up a resource text of the working language; args are put in with string.Format.</summary>
    public delegate LocalizedString Localizer(string key, params object[] args);

    public class LocalizedString : IHtmlContent
    {
        public LocalizedString(string value, string key = null, object[] args = null)
        {
            Value = value;
            Key = key;
            Args = args;
        }

        public string Key { get; }
        public object[] Args { get; }
        public string Value { get; }

        public static implicit operator string(LocalizedString s) => s?.Value;

        public void WriteTo(TextWriter writer, HtmlEncoder encoder) => encoder.Encode(writer, Value ?? string.Empty);

        public override string ToString() => Value;
    }

    /// <summary>Result of GetLocalized(): the localized value (or the entity's own value).</summary>
    public class LocalizedValue<TProp>
    {
        public LocalizedValue(TProp value, int languageId, bool isFallback)
        {
            Value = value;
            LanguageId = languageId;
            IsFallback = isFallback;
        }

        public TProp Value { get; }
        public int LanguageId { get; }

        /// <summary>True when no localized value exists and the entity's own value was returned.</summary>
        public bool IsFallback { get; }

        public static implicit operator TProp(LocalizedValue<TProp> v) => v == null ? default : v.Value;

        public override string ToString() => Value?.ToString();
    }
}
