/*
 * Provides Clamp overloads for float, double and int that limit a value to a range; each is marked
 * for aggressive inlining.
 */
using System.Runtime.CompilerServices;

namespace rallavio.Views.Components
{
    internal static class NumericExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Clamp(this float self, float min, float max)
        {
            // An inverted range wins over the value: 5.Clamp(10, 3) returns 3, as does 1.Clamp(10,
            // 3). Otherwise 5.Clamp(0, 3) gives 3 and -2.Clamp(0, 3) gives 0.
            if (max < min)
            {
                return max;
            }
            else if (self < min)
            {
                return min;
            }
            else if (self > max)
            {
                return max;
            }

            // Every comparison with a NaN float is false, so NaN comes back unchanged.
            return self;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Clamp(this double self, double min, double max)
        {
            if (max < min)
            {
                return max;
            }
            else if (self < min)
            {
                return min;
            }
            else if (self > max)
            {
                return max;
            }

            return self;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Clamp(this int self, int min, int max)
        {
            if (max < min)
            {
                return max;
            }
            else if (self < min)
            {
                return min;
            }
            else if (self > max)
            {
                return max;
            }

            return self;
        }
    }
}
