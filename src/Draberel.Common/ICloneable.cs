/*
 * Declares Clone returning object, a contract apart from System.ICloneable.
 */
namespace Draberel.Common
{
    public interface ICloneable
    {
        object Clone();
    }
}
