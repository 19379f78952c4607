/*
 * Declares the contract that every entity exposes a nullable integer Id.
 */
namespace Framework.Model
{
    public interface IEntity
    {
        int? Id { get; set; }
    }
}
