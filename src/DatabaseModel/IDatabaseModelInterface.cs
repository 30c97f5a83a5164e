/*
 * Marks a model that names its database table through a read-only TableName property.
 */
namespace Scheduler.DatabaseModel
{
    public interface IDatabaseModelInterface
    {
        string TableName { get; }
    }
}
