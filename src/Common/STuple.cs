/*
 * Defines mutable value-type tuples of five and six items that can be compared for equality,
 * hashed and sorted. Equality and hash codes use each item type's default EqualityComparer.
 * Ordering compares the items lexicographically with each type's default Comparer, and the
 * operators delegate to the typed Equals and CompareTo. Both structs follow the same layout member
 * for member, so a change to one usually needs the same change in the other.
 */
using System.Text;

namespace RALRAREX.Common {
    using System;
    using System.Collections.Generic;


    //
    // 5項
    //
    [Serializable]
    public struct STuple<T1, T2, T3, T4, T5> : IEquatable<STuple<T1, T2, T3, T4, T5>>, IComparable<STuple<T1, T2, T3, T4, T5>>, IComparable {
        /// <summary>
        /// The fields are public and writable, so assignment copies all five items and changing one
        /// copy leaves the others as they were.
        /// </summary>
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;
        public T4 Item4;
        public T5 Item5;

        /// <summary>
        /// Every item is assigned here, whereas default(STuple) leaves each item at its type's
        /// default value.
        /// </summary>
        public STuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) {
            this.Item1 = item1;
            this.Item2 = item2;
            this.Item3 = item3;
            this.Item4 = item4;
            this.Item5 = item5;
        }

        //
        // 安直なpack/unpack
        // packは普通にnewでかくことを推奨
        //
        public void Unpack(out T1 t1, out T2 t2, out T3 t3, out T4 t4, out T5 t5) {
            // Copies out each item so a caller can split the tuple into separate locals with one
            // call.
            t1 = this.Item1;
            t2 = this.Item2;
            t3 = this.Item3;
            t4 = this.Item4;
            t5 = this.Item5;
        }
        
        // Equals/CompareTo/GetHashCode
        public bool Equals(STuple<T1, T2, T3, T4, T5> other)
            => EqualityComparer<T1>.Default.Equals(this.Item1, other.Item1)
            && EqualityComparer<T2>.Default.Equals(this.Item2, other.Item2)
            && EqualityComparer<T3>.Default.Equals(this.Item3, other.Item3)
            && EqualityComparer<T4>.Default.Equals(this.Item4, other.Item4)
            && EqualityComparer<T5>.Default.Equals(this.Item5, other.Item5)
            ;
        /// <summary>
        /// The first pair of items that differs decides the order, and later items are compared
        /// only on ties. For example, (1, 2, …) against (1, 3, …) ties on Item1 and returns the
        /// negative result of comparing 2 with 3. An item type without an IComparable
        /// implementation makes the default Comparer throw once that item is reached.
        /// </summary>
        public int CompareTo(STuple<T1, T2, T3, T4, T5> other) {
            int comp;
            comp = Comparer<T1>.Default.Compare(this.Item1, other.Item1);
            if(comp != 0) return comp;
            comp = Comparer<T2>.Default.Compare(this.Item2, other.Item2);
            if(comp != 0) return comp;
            comp = Comparer<T3>.Default.Compare(this.Item3, other.Item3);
            if(comp != 0) return comp;
            comp = Comparer<T4>.Default.Compare(this.Item4, other.Item4);
            if(comp != 0) return comp;
            comp = Comparer<T5>.Default.Compare(this.Item5, other.Item5);
            return comp;
        }
        /// <summary>
        /// Item hashes are folded pairwise through STuple.HashCodes in item order, using the same
        /// default comparers as Equals.
        /// </summary>
        public override int GetHashCode()
            => STuple.HashCodes(
                STuple.HashCodes(
                    STuple.HashCodes(
                        STuple.HashCodes(
                            EqualityComparer<T1>.Default.GetHashCode(this.Item1),
                            EqualityComparer<T2>.Default.GetHashCode(this.Item2)),
                        EqualityComparer<T3>.Default.GetHashCode(this.Item3)),
                    EqualityComparer<T4>.Default.GetHashCode(this.Item4)),
                EqualityComparer<T5>.Default.GetHashCode(this.Item5)
                );

        // object override
        public override bool Equals(object obj) {
            // A boxed value of any other type, including tuples with other type arguments,
            // compares unequal instead of throwing.
            return obj != null && (obj is STuple<T1, T2, T3, T4, T5>) && this.Equals((STuple<T1, T2, T3, T4, T5>)obj);
        }
        public int CompareTo(object obj) {
            // Null sorts before any tuple. Any other argument that is not this tuple type makes
            // the cast throw InvalidCastException.
            if(obj == null) return 1;
            return this.CompareTo((STuple<T1, T2, T3, T4, T5>)obj);
        }
        public override string ToString() {
            StringBuilder b = new StringBuilder();
            // Formats as <a;b;c;d;e>. A null item appends nothing, which leaves two semicolons
            // side by side.
            b.Append('<').Append(this.Item1).Append(';').Append(this.Item2).Append(';').Append(this.Item3).Append(';').Append(this.Item4).Append(';').Append(this.Item5).Append('>');
            return b.ToString();
        }

        // ==/!=/$</>/<=/>=
        public static bool operator ==(STuple<T1, T2, T3, T4, T5> x, STuple<T1, T2, T3, T4, T5> y) => x.Equals(y);
        /// <summary>
        /// Equality operators call the typed Equals, so they follow the item comparers exactly.
        /// </summary>
        public static bool operator !=(STuple<T1, T2, T3, T4, T5> x, STuple<T1, T2, T3, T4, T5> y) => !x.Equals(y);
        /// <summary>
        /// For example, x &lt; y holds when x.CompareTo(y) is negative, as decided by the first
        /// item that differs.
        /// </summary>
        public static bool operator <(STuple<T1, T2, T3, T4, T5> x, STuple<T1, T2, T3, T4, T5> y) => x.CompareTo(y) < 0;
        public static bool operator <=(STuple<T1, T2, T3, T4, T5> x, STuple<T1, T2, T3, T4, T5> y) => x.CompareTo(y) <= 0;
        public static bool operator >(STuple<T1, T2, T3, T4, T5> x, STuple<T1, T2, T3, T4, T5> y) => x.CompareTo(y) > 0;
        public static bool operator >=(STuple<T1, T2, T3, T4, T5> x, STuple<T1, T2, T3, T4, T5> y) => x.CompareTo(y) >= 0;
    }

    //
    // 6項
    //
    [Serializable]
    public struct STuple<T1, T2, T3, T4, T5, T6> : IEquatable<STuple<T1, T2, T3, T4, T5, T6>>, IComparable<STuple<T1, T2, T3, T4, T5, T6>>, IComparable {
        /// <summary>
        /// A six-item variant with the same rules as the five-item struct; its members differ only
        /// by the added Item6.
        /// </summary>
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;
        public T4 Item4;
        public T5 Item5;
        public T6 Item6;

        public STuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) {
            this.Item1 = item1;
            this.Item2 = item2;
            this.Item3 = item3;
            this.Item4 = item4;
            this.Item5 = item5;
            this.Item6 = item6;
        }

        //
        // 安直なpack/unpack
        // packは普通にnewでかくことを推奨
        //
        public void Unpack(out T1 t1, out T2 t2, out T3 t3, out T4 t4, out T5 t5, out T6 t6) {
            t1 = this.Item1;
            t2 = this.Item2;
            t3 = this.Item3;
            t4 = this.Item4;
            t5 = this.Item5;
            t6 = this.Item6;
        }

        // Equals/CompareTo/GetHashCode
        public bool Equals(STuple<T1, T2, T3, T4, T5, T6> other)
            => EqualityComparer<T1>.Default.Equals(this.Item1, other.Item1)
            && EqualityComparer<T2>.Default.Equals(this.Item2, other.Item2)
            && EqualityComparer<T3>.Default.Equals(this.Item3, other.Item3)
            && EqualityComparer<T4>.Default.Equals(this.Item4, other.Item4)
            && EqualityComparer<T5>.Default.Equals(this.Item5, other.Item5)
            && EqualityComparer<T6>.Default.Equals(this.Item6, other.Item6)
            ;
        /// <summary>
        /// Item6 is compared only when the first five items all tie.
        /// </summary>
        public int CompareTo(STuple<T1, T2, T3, T4, T5, T6> other) {
            int comp;
            comp = Comparer<T1>.Default.Compare(this.Item1, other.Item1);
            if(comp != 0) return comp;
            comp = Comparer<T2>.Default.Compare(this.Item2, other.Item2);
            if(comp != 0) return comp;
            comp = Comparer<T3>.Default.Compare(this.Item3, other.Item3);
            if(comp != 0) return comp;
            comp = Comparer<T4>.Default.Compare(this.Item4, other.Item4);
            if(comp != 0) return comp;
            comp = Comparer<T5>.Default.Compare(this.Item5, other.Item5);
            if(comp != 0) return comp;
            comp = Comparer<T6>.Default.Compare(this.Item6, other.Item6);
            return comp;
        }
        /// <summary>
        /// One more level of nesting folds Item6 in last.
        /// </summary>
        public override int GetHashCode()
            => STuple.HashCodes(
                STuple.HashCodes(
                    STuple.HashCodes(
                        STuple.HashCodes(
                            STuple.HashCodes(
                                EqualityComparer<T1>.Default.GetHashCode(this.Item1),
                                EqualityComparer<T2>.Default.GetHashCode(this.Item2)),
                            EqualityComparer<T3>.Default.GetHashCode(this.Item3)),
                        EqualityComparer<T4>.Default.GetHashCode(this.Item4)),
                    EqualityComparer<T5>.Default.GetHashCode(this.Item5)),
                EqualityComparer<T6>.Default.GetHashCode(this.Item6)
                );

        // object override
        public override bool Equals(object obj) {
            // The type test before the cast keeps this from throwing on other objects, including
            // five-item tuples.
            return obj != null && (obj is STuple<T1, T2, T3, T4, T5, T6>) && this.Equals((STuple<T1, T2, T3, T4, T5, T6>)obj);
        }
        public int CompareTo(object obj) {
            // Null sorts first here too, and a non-null argument of another type throws from the
            // cast.
            if(obj == null) return 1;
            return this.CompareTo((STuple<T1, T2, T3, T4, T5, T6>)obj);
        }
        public override string ToString() {
            StringBuilder b = new StringBuilder();
            // Produces <a;b;c;d;e;f>, the same form as the five-item ToString with one more field.
            b.Append('<')
                .Append(this.Item1).Append(';')
                .Append(this.Item2).Append(';')
                .Append(this.Item3).Append(';')
                .Append(this.Item4).Append(';')
                .Append(this.Item5).Append(';')
                .Append(this.Item6)
                .Append('>');
            return b.ToString();
        }

        // ==/!=/$</>/<=/>=
        public static bool operator ==(STuple<T1, T2, T3, T4, T5, T6> x, STuple<T1, T2, T3, T4, T5, T6> y) => x.Equals(y);
        public static bool operator !=(STuple<T1, T2, T3, T4, T5, T6> x, STuple<T1, T2, T3, T4, T5, T6> y) => !x.Equals(y);
        public static bool operator <(STuple<T1, T2, T3, T4, T5, T6> x, STuple<T1, T2, T3, T4, T5, T6> y) => x.CompareTo(y) < 0;
        public static bool operator <=(STuple<T1, T2, T3, T4, T5, T6> x, STuple<T1, T2, T3, T4, T5, T6> y) => x.CompareTo(y) <= 0;
        public static bool operator >(STuple<T1, T2, T3, T4, T5, T6> x, STuple<T1, T2, T3, T4, T5, T6> y) => x.CompareTo(y) > 0;
        public static bool operator >=(STuple<T1, T2, T3, T4, T5, T6> x, STuple<T1, T2, T3, T4, T5, T6> y) => x.CompareTo(y) >= 0;
    }
}
