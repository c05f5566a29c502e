// Stand-in for the host platform (Smartstore): localization markers and attributes.
namespace Smartstore.Core.Localization
{
    /// <summary>Marks an entity whose properties may have localized values.</summary>
    public interface ILocalizedEntity
    {
    }

    /// <summary>Marks a localizable entity property.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class LocalizedPropertyAttribute : Attribute
    {
    }

    /// <summary>Names an extra localized member of an entity (e.g. a localized flag).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class LocalizedEntityAttribute : Attribute
    {
        public LocalizedEntityAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }
}
