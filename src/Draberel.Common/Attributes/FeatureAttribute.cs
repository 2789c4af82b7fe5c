using System;

// ReSharper disable once CheckNamespace
namespace Draberel.Common.Attributes
{
    /// <summary>
    /// Marker for fields only; it carries no data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FeatureAttribute : Attribute
    {}
}
