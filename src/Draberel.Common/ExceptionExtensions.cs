/*
 * Reaches the exception that actually failed by stepping through AggregateException and
 * TargetInvocationException wrappers, and can carry the outermost wrapper's Data entries down to
 * it.
 */
using System;
using System.Runtime.CompilerServices;

namespace Draberel.Common
{
    public static class ExceptionExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Exception Unwrap(this Exception ex, bool copyExceptionData = false)
        {
            var outerEx = ex;
            while ((ex is AggregateException || ex is System.Reflection.TargetInvocationException) && ex.InnerException != null)
                ex = ex.InnerException;
            if (copyExceptionData && outerEx != ex)
            {
                // Only the outermost wrapper's entries are copied, and keys the inner exception
                // already has keep their values; an entry that cannot be added is skipped.
                if ((outerEx.Data?.Count ?? 0) > 0)
                    foreach (System.Collections.DictionaryEntry item in outerEx.Data)
                        try
                        {
                            if (!ex.Data.Contains(item.Key))
                                ex.Data.Add(item.Key, item.Value);
                        }
                        catch
                        {
                        }
            }
            return ex;
        }
    }
}
