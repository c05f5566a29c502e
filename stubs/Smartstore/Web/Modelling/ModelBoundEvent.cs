// Stand-in for the host platform (Smartstore): the event an admin edit page publishes after binding its posted model.
using Microsoft.AspNetCore.Http;

namespace Smartstore.Web.Modelling
{
    /// <summary>
    /// Published by an edit page's POST after the posted model is bound and applied to the entity, before the entity is saved.
    /// Module tabs read their fields (named "CustomProperties[key].Field") from <see cref="Form"/>.
    /// </summary>
    public class ModelBoundEvent
    {
        public ModelBoundEvent(ModelBase boundModel, object entityModel, IFormCollection form)
        {
            BoundModel = boundModel;
            EntityModel = entityModel;
            Form = form;
        }

        /// <summary>The bound edit model (an EntityModelBase carries the entity id).</summary>
        public ModelBase BoundModel { get; }

        /// <summary>The entity being edited (e.g. a Product or Category).</summary>
        public object EntityModel { get; }

        public IFormCollection Form { get; }
    }
}
