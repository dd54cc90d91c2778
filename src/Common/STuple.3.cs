/*
 * Holds three values as one value that compares as a key. Equality needs all three items equal
 * under their default comparers. Ordering goes Item1, then Item2, then Item3, stopping at the
 * first item that differs. The hash nests STuple.HashCodes, so the order of the items affects the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RALRAREX.Common
{
    /// <summary>
    /// 3-item value tuple with public mutable fields, compared item by item like the 5-item version.
    /// </summary>
    [Serializable]
    public struct STuple<T1, T2, T3> : IEquatable<STuple<T1, T2, T3>>, IComparable<STuple<T1, T2, T3>>, IComparable
    {
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;

        public STuple(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }

        public bool Equals(STuple<T1, T2, T3> other)
            => EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
            && EqualityComparer<T2>.Default.Equals(Item2, other.Item2)
            && EqualityComparer<T3>.Default.Equals(Item3, other.Item3);

        /// <summary>
        /// Later items are compared only when all earlier ones tie: (1,2,9) sorts before (1,3,0)
        /// because Item2 decides.
        /// </summary>
        public int CompareTo(STuple<T1, T2, T3> other)
        {
            int comp;
            comp = Comparer<T1>.Default.Compare(Item1, other.Item1);
            if (comp != 0)
                return comp;
            comp = Comparer<T2>.Default.Compare(Item2, other.Item2);
            if (comp != 0)
                return comp;
            return Comparer<T3>.Default.Compare(Item3, other.Item3);
        }

        /// <summary>
        /// Item hashes 1, 2 and 3 fold as 1*33 xor 2 = 35, then 35*33 xor 3 = 1155 xor 3 = 1152.
        /// </summary>
        public override int GetHashCode()
            => STuple.HashCodes(STuple.HashCodes(EqualityComparer<T1>.Default.GetHashCode(Item1), EqualityComparer<T2>.Default.GetHashCode(Item2)), EqualityComparer<T3>.Default.GetHashCode(Item3));

        public override bool Equals(object obj) => obj is STuple<T1, T2, T3> && Equals((STuple<T1, T2, T3>)obj);

        public int CompareTo(object obj)
        {
            if (obj == null)
                return 1;
            return CompareTo((STuple<T1, T2, T3>)obj);
        }

        /// <summary>
        /// Writes the items between angle brackets, separated by ';', e.g. "&lt;1;2;3&gt;".
        /// </summary>
        public override string ToString()
            => new StringBuilder().Append('<').Append(Item1).Append(';').Append(Item2).Append(';').Append(Item3).Append('>').ToString();
    }
}
