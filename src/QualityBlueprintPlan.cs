/*
 * Stores and reads one non-negative inc value as a two-int trailer, Magic followed by the value,
 * at the end of an int parameter array.
 */
using System;

namespace DSPQualitySystem
{
    public static class QualityBlueprintPlan
    {
        public const int Magic = 0x51535101;
        public const int MaxParamCount = 32765;

        public static int[] Append(int[] parameters, int inc)
        {
            if (inc < 0) inc = 0;
            // With inc 0 and no trailer present, the input, even null, is returned unchanged. An
            // existing trailer is still rewritten to 0.
            if (inc == 0 && (parameters == null || parameters.Length < 2 || parameters[parameters.Length - 2] != Magic)) return parameters;
            if (parameters == null) parameters = new int[0];
            int n = parameters.Length;
            // Returns null once the array holds MaxParamCount or more ints, even if it already
            // carries a trailer.
            if (n >= MaxParamCount) return null;
            if (n >= 2 && parameters[n - 2] == Magic)
            {
                if (parameters[n - 1] == inc) return parameters;
                // Clones the array instead of editing it in place, so the caller's array stays
                // unchanged.
                var copy = (int[])parameters.Clone();
                copy[n - 1] = inc;
                return copy;
            }
            var newArr = new int[n + 2];
            Array.Copy(parameters, newArr, n);
            newArr[n] = Magic;
            newArr[n + 1] = inc;
            return newArr;
        }

        public static bool TryRead(int[] parameters, int count, out int inc)
        {
            inc = 0;
            try
            {
                if (parameters == null) return false;
                int n = count;
                // A count that is zero, negative or larger than the array falls back to the full
                // length. For example, count 4 on a 10-int array reads indices 2 and 3. A negative
                // stored value is rejected.
                if (n <= 0 || n > parameters.Length) n = parameters.Length;
                if (n < 2) return false;
                if (parameters[n - 2] != Magic) return false;
                int v = parameters[n - 1];
                if (v < 0) return false;
                inc = v;
                return true;
            }
            catch { inc = 0; return false; }
        }
    }
}
