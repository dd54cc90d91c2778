/*
 * Holds four values as one value for use as a key or sort item. Equals and the hash cover all four
 * items through their default comparers. CompareTo orders item by item from Item1 to Item4, and
 * Unpack copies the fields out into separate variables. Because the type is a struct with public
 * fields, a tuple stored in a collection is a copy, and changing a local copy leaves the stored
 * one as it was.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RALRAREX.Common
{
    /// <summary>
    /// 4-item value tuple with public mutable fields, compared item by item like the 5-item version.
    /// </summary>
    [Serializable]
    public struct STuple<T1, T2, T3, T4> : IEquatable<STuple<T1, T2, T3, T4>>, IComparable<STuple<T1, T2, T3, T4>>, IComparable
    {
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;
        public T4 Item4;

        public STuple(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
            Item4 = item4;
        }

        /// <summary>
        /// Copies each field into its out parameter, so a caller can split the tuple into four
        /// locals in one call.
        /// </summary>
        public void Unpack(out T1 t1, out T2 t2, out T3 t3, out T4 t4)
        {
            t1 = Item1;
            t2 = Item2;
            t3 = Item3;
            t4 = Item4;
        }

        public bool Equals(STuple<T1, T2, T3, T4> other)
            => EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
            && EqualityComparer<T2>.Default.Equals(Item2, other.Item2)
            && EqualityComparer<T3>.Default.Equals(Item3, other.Item3)
            && EqualityComparer<T4>.Default.Equals(Item4, other.Item4);

        /// <summary>
        /// Each step returns at the first non-zero comparison, so Item2 to Item4 only break ties.
        /// </summary>
        public int CompareTo(STuple<T1, T2, T3, T4> other)
        {
            int comp;
            comp = Comparer<T1>.Default.Compare(Item1, other.Item1);
            if (comp != 0)
                return comp;
            comp = Comparer<T2>.Default.Compare(Item2, other.Item2);
            if (comp != 0)
                return comp;
            comp = Comparer<T3>.Default.Compare(Item3, other.Item3);
            if (comp != 0)
                return comp;
            return Comparer<T4>.Default.Compare(Item4, other.Item4);
        }

        /// <summary>
        /// Folds left to right: the running hash is multiplied by 33 before each next item hash is
        /// xored in, so Item1 passes through three folds and Item4 through one.
        /// </summary>
        public override int GetHashCode()
            => STuple.HashCodes(STuple.HashCodes(STuple.HashCodes(EqualityComparer<T1>.Default.GetHashCode(Item1), EqualityComparer<T2>.Default.GetHashCode(Item2)), EqualityComparer<T3>.Default.GetHashCode(Item3)), EqualityComparer<T4>.Default.GetHashCode(Item4));

        public override bool Equals(object obj) => obj is STuple<T1, T2, T3, T4> && Equals((STuple<T1, T2, T3, T4>)obj);

        /// <summary>
        /// Null sorts before any tuple; an object of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return 1;
            return CompareTo((STuple<T1, T2, T3, T4>)obj);
        }

        public override string ToString()
            => new StringBuilder().Append('<').Append(Item1).Append(';').Append(Item2).Append(';').Append(Item3).Append(';').Append(Item4).Append('>').ToString();
    }
}
