/*
 * Marks a property that ConvertToExpandoObject leaves out of the ExpandoObject it builds.
 */
using System;

namespace Draberel.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExpandoIgnoreAttribute : Attribute
    {}
}
