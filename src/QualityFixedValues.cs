/*
 * Immutable holders for a bool, int, float or string, each fixed at construction and exposed
 * through a read-only Value property. There is also a switch whose Value reports whether the
 * DSPQS_DEV environment variable is set.
 */
using System;

namespace DSPQualitySystem
{
    public sealed class QualityFixedBool
    {
        private readonly bool _value;

        public QualityFixedBool(bool value)
        {
            _value = value;
        }

        public bool Value { get { return _value; } }
    }

    public sealed class QualityFixedInt
    {
        private readonly int _value;

        public QualityFixedInt(int value)
        {
            _value = value;
        }

        public int Value { get { return _value; } }
    }

    public sealed class QualityFixedFloat
    {
        private readonly float _value;

        public QualityFixedFloat(float value)
        {
            _value = value;
        }

        public float Value { get { return _value; } }
    }

    public sealed class QualityFixedString
    {
        private readonly string _value;

        public QualityFixedString(string value)
        {
            _value = value;
        }

        public string Value { get { return _value; } }
    }

    public sealed class QualityDevSwitch
    {
        public const string EnvVar = "DSPQS_DEV";

        public bool Value
        {
            get
            {
                try
                {
                    // The variable is read on every access and never cached. Only the exact string
                    // "1" counts as on, so "true" or " 1" both read as off. Any exception while
                    // reading gives false.
                    return string.Equals(
                        Environment.GetEnvironmentVariable(EnvVar),
                        "1",
                        StringComparison.Ordinal);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
