using System;

namespace RALRAREX.Common
{
    /// <summary>
    /// Integer math helpers.
    /// </summary>
    public static class MathM
    {
        /// <summary>
        /// Number of bits set in the value (population count).
        /// </summary>
        public static int NumBitsSet(ulong value)
        {
            int n = 0;
            for (; value != 0; value &= value - 1)
                n++;
            return n;
        }

        /// <summary>
        /// Bit length of the value: 0 for 0, else the index of the highest set bit plus one.
        /// BitmapMatcher.Factory places each new pattern at this bit above the terminal bits.
        /// </summary>
        public static int FloorLog2(ulong value)
        {
            int n = 0;
            for (; value != 0; value >>= 1)
                n++;
            return n;
        }

        /// <summary>
        /// Highest power of two not above the value (0 for 0).
        /// </summary>
        public static ulong FloorPower2(ulong value)
        {
            return value == 0 ? 0 : 1UL << (FloorLog2(value) - 1);
        }

        /// <summary>
        /// Smallest prime greater than or equal to the value.
        /// </summary>
        public static int GetNextPrime(int value)
        {
            if (value <= 2)
                return 2;
            int n = value | 1;
            while (!IsPrime(n))
                n += 2;
            return n;
        }

        /// <summary>
        /// Greatest prime strictly below the value (2 when there is none).
        /// </summary>
        public static int GetPriorPrime(int value)
        {
            for (int n = value - 1; n > 2; n--)
            {
                if (IsPrime(n))
                    return n;
            }
            return 2;
        }

        /// <summary>
        /// Clamps the value into [min, max].
        /// </summary>
        public static int Bound(int min, int value, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        static bool IsPrime(int n)
        {
            if (n < 2)
                return false;
            if (n % 2 == 0)
                return n == 2;
            for (int d = 3; (long)d * d <= n; d += 2)
            {
                if (n % d == 0)
                    return false;
            }
            return true;
        }
    }
}
