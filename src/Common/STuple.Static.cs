namespace RALRAREX.Common
{
    /// <summary>
    /// Factory and hash helpers for the STuple structs.
    /// </summary>
    public static class STuple
    {
        /// <summary>
        /// Folds two hash codes into one; the order of the arguments matters.
        /// </summary>
        public static int HashCodes(int h1, int h2)
        {
            unchecked
            {
                return ((h1 << 5) + h1) ^ h2;
            }
        }

        public static STuple<T1, T2> New<T1, T2>(T1 item1, T2 item2) => new STuple<T1, T2>(item1, item2);

        public static STuple<T1, T2, T3> New<T1, T2, T3>(T1 item1, T2 item2, T3 item3) => new STuple<T1, T2, T3>(item1, item2, item3);
    }
}
