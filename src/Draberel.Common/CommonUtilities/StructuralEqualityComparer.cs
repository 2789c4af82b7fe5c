/*
 * Typed wrapper over StructuralComparisons.StructuralEqualityComparer, so arrays and other
 * IStructuralEquatable values compare by contents: two int arrays holding 1 and 2 are equal and
 * hash alike. Default creates its instance on first use; concurrent first calls may each make one,
 * and since instances hold no state any of them behaves the same.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Draberel.Common.CommonUtilities
{
    public class StructuralEqualityComparer<T> : IEqualityComparer<T>
    {
        static StructuralEqualityComparer<T> defaultComparer;

        public bool Equals (T x, T y) {
            return StructuralComparisons.StructuralEqualityComparer.Equals(x, y);
        }
        
        public int GetHashCode (T obj) {
            return StructuralComparisons.StructuralEqualityComparer.GetHashCode(obj);
        }

        public static StructuralEqualityComparer<T> Default {
            get {
                StructuralEqualityComparer<T> comparer = defaultComparer;
                if (comparer == null) {
                    comparer = new StructuralEqualityComparer<T> ();
                    defaultComparer = comparer;
                }
                return comparer;
            }
        }
    }
}
