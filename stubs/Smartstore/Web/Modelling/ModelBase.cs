// Stand-in for the host platform (Smartstore): view-model bases and localized-model contracts.
namespace Smartstore.Web.Modelling
{
    public abstract class ModelBase
    {
        /// <summary>Free-form values a view or an extension hands along with the model.</summary>
        public Dictionary<string, object> CustomProperties { get; set; } = new();
    }

    public abstract class EntityModelBase : ModelBase
    {
        public virtual int Id { get; set; }
    }

    public interface ILocalizedModel
    {
    }

    public interface ILocalizedModel<TLocalModel> : ILocalizedModel
        where TLocalModel : ILocalizedLocaleModel
    {
        List<TLocalModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }

    /// <summary>Marks a model that is a custom part of a host edit page (e.g. a tab contributed by a module).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class CustomModelPartAttribute : Attribute
    {
    }
}
