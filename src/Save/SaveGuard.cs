/*
 * Checks a parsed quality document's root for schema version, game name and galaxy seed, returning
 * null when it is acceptable or else a message for the first failing check. ValidateDocument runs
 * the checks in that order, reading fields through ReadString and ReadInt, which turn missing or
 * mistyped values into null or 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DSPQualitySystem.Save
{
    /// <summary>
    /// Pure validation helpers for the v0.10 embedded quality document, independent
    /// from Unity/DSP GameData.
    /// </summary>
    public static class SaveGuard
    {
        public const int SchemaVersion = 1;

        /// <summary>
        /// Returns null when the root object is acceptable. Seed 0 means "unknown at save
        /// time" or "not available in the reader"; it is never used to invent a non-zero seed.
        /// </summary>
        public static string ValidateDocument(Dictionary<string, object> root, string expectedGameName, int expectedSeed)
        {
            // A null root is rejected before any field is read.
            if (root == null) return "root is not an object";

            string versionResult = ValidateVersion(ReadInt(root, "version"));
            if (versionResult != null) return versionResult;

            string gameResult = ValidateGameName(ReadString(root, "gameName"), expectedGameName);
            if (gameResult != null) return gameResult;

            return ValidateSeed(ReadInt(root, "seed"), expectedSeed);
        }

        public static string ValidateVersion(int fileVersion)
        {
            // A missing version reads as 0 and is rejected, because only an exact match passes.
            if (fileVersion == SchemaVersion) return null;
            return "unsupported schema version " + fileVersion;
        }

        public static string ValidateGameName(string fileGameName, string expectedGameName)
        {
            // An empty name on either side passes, so nameless saves or readers never fail this
            // check.
            if (string.IsNullOrEmpty(fileGameName) || string.IsNullOrEmpty(expectedGameName)) return null;
            // The comparison is ordinal, so "Save" and "save" mismatch.
            if (string.Equals(fileGameName, expectedGameName, StringComparison.Ordinal)) return null;
            return "gameName mismatch: file='" + fileGameName + "' expected='" + expectedGameName + "'";
        }

        public static string ValidateSeed(int fileSeed, int expectedSeed)
        {
            // Zero on either side passes.
            if (fileSeed == 0 || expectedSeed == 0) return null;
            if (fileSeed == expectedSeed) return null;
            return "seed mismatch: file=" + fileSeed + " expected=" + expectedSeed;
        }

        public static string ReadString(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) return null;
            return value as string;
        }

        public static int ReadInt(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) return 0;

            if (value is long)
            {
                long v = (long)value;
                // Clamped rather than wrapped; for example 3000000000 becomes int.MaxValue and
                // then fails the version or seed comparison.
                if (v > int.MaxValue) return int.MaxValue;
                if (v < int.MinValue) return int.MinValue;
                return (int)v;
            }
            // Math.Round rounds half to even, so 2.5 gives 2.
            if (value is double) return (int)Math.Round((double)value);

            int n;
            if (value is string && int.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return 0;
        }
    }
}
