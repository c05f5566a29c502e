// Stand-in for the host platform (Smartstore): entity base classes and entity marker interfaces.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Smartstore.Domain
{
    public abstract class BaseEntity
    {
        [Key]
        public int Id { get; set; }

        [NotMapped]
        public bool IsTransientRecord => Id == 0;
    }

    /// <summary>An entity that can carry generic attributes (rows of GenericAttribute with KeyGroup = entity type name).</summary>
    public abstract class EntityWithAttributes : BaseEntity
    {
        private GenericAttributeCollection _attributes;

        [NotMapped]
        public GenericAttributeCollection GenericAttributes
            => _attributes ??= new GenericAttributeCollection(this);
    }

    public interface INamedEntity
    {
    }

    public interface IDisplayedEntity
    {
        string GetDisplayName();
        string[] GetDisplayNameMemberNames();
    }
}
