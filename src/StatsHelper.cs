/*
 * Integer helpers for sizing transforms: rounding up to a power of two and splitting a number into
 * prime factors.
 */
using FFTW.NET;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using NAudio.Dsp;
using NLog;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Wave
{
    public static class StatsHelper
    {


        /// <summary>
        /// Returns the smallest power of two at least x, never below 2: 1000 gives 1024 and 1 gives
        /// 2. x above 2^30 overflows the doubling.
        /// </summary>
        public static int powerof2(int x)
        {
            int cfft_size = 2;
            while (cfft_size < x)
                cfft_size *= 2;
            return cfft_size;


        }

        /// <summary>
        /// Returns prime factors ascending with repeats, e.g. 360 gives 2, 2, 2, 3, 3, 5; 1 gives
        /// an empty list, and num must be positive.
        /// </summary>
        public static List<int> findFactors(int num)
        {
            List<int> f = new List<int>();
            while (num % 2 == 0)
            {
                f.Add(2);
                num /= 2;
            }
            int i = 3;
            while (i * i <= num)
            {
                if (num % i == 0)
                {
                    f.Add(i);
                    num /= i;
                }
                else
                    i += 2;
            }
            if (num > 1)
                f.Add(num);
            return f;
        }


    }
}
