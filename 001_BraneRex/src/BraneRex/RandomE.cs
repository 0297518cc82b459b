/*
 * Returns a random int from min up to but not including max, or min when max <= min.
 */
using System;
namespace BraneRex
{
    public static class RandomE{

        public static int GetRandomBetween(int min,int max)
        {
            if (max <= min) return min;
            return new Random(Guid.NewGuid().GetHashCode()).Next(min, max);
        }
    }
}
