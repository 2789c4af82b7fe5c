/*
 * Read-only pair of a name and an object value for logging.
 */
namespace Draberel.Common.Logging
{
    public interface ILogProperty
    {
        string Name { get; }
        object Value { get;}
    }
}
