/*
 * Shuffles a list in place with Fisher–Yates, using one shared Random.
 */
using System;
using System.Collections.Generic;

namespace rallavio.Extensions
{
    public static class ListExtensions
    {
        static Random LocalRand = new Random(Environment.TickCount * 31);
        public static void Shuffle<T>(this IList<T> list)
        {
            int n = list.Count;
            // Each pass swaps position n with a random index from 0 to n, and lists of zero or one
            // items are left untouched.
            while (n > 1)
            {
                n--;
                int k = LocalRand.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
    }
}
