/*
 * Combinable flags for ILogger's Debug overloads and DebugVerbosity property.
 */
using System;

namespace Draberel.Common.Logging
{
    [Flags]
    public enum DebugVerbosity
    {
        None = 0,
        Common = 1,
        Diagnostic = 2
    }
}
