/*
 * Interface for entities with a settable creation time; SourceQueue implements it.
 */
namespace LorlaNor.Core.Entities
{
    public interface IEntity
    {
        DateTime CreatedAt { get; set; }
    }
}
