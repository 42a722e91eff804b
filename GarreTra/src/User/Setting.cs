/*
 * Settings here are read from Xamarin.Essentials Preferences on first use and written back only by
 * SaveValue. SingleValueSetting holds the id, the default and a cached value, and loads that value
 * once through the type-specific LoadValue of each subclass. The range variants clamp loaded
 * numbers into Min..Max, and EnumSetting stores the enum as its name text. LowerUpperDoubleSetting
 * keeps a pair of doubles under two keys derived from its Id and loads both together under a lock.
 * When reading a stored value throws, the loaders remove the affected keys and fall back to
 * defaults.
 */
using GarreTra.Core;
using System;
using System.Collections;
using Xamarin.Essentials;

namespace GarreTra.User
{
    public abstract class SingleValueSetting<TValue> : BindingsNotifierObject, ISingleValueSetting<TValue>, ISettingContainer
    {
        /// <summary>
        /// Stays false until the first get or set of Value; after that the cached value is never
        /// reloaded from Preferences.
        /// </summary>
        private bool isInitialized = false;
        protected readonly TValue defaultValue;
        protected TValue value;

        protected SingleValueSetting(string id, string name, string description, TValue defaultValue)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description ?? throw new ArgumentNullException(nameof(description));
            // Only a reference type such as string can be null here; for bool, int, double and
            // enum settings this check never throws.
            this.defaultValue = defaultValue ?? throw new ArgumentNullException(nameof(defaultValue));
        }

        public string Id { get; protected set; }
        public string Name { get; protected set; }
        public string Description { get; protected set; }

        public TValue Value {
            get
            {
                if (!isInitialized)
                {
                    // Runs once per instance, so the cost of a Preferences read is paid only on
                    // first access.
                    value = LoadValue();
                    isInitialized = true;
                }
                return value;
            }
            // The stored value is loaded first, so a later first get does not overwrite the
            // assigned one and the change is compared with what was stored.
            set
            {
                _ = Value;
                SetProperty(ref this.value, value);
            }
        }

        public Type ValueType => typeof(TValue);

        protected abstract TValue LoadValue();
        public abstract void SaveValue();
        /// <summary>
        /// Goes through the Value setter, so change notification fires as for any assignment.
        /// </summary>
        public void Reset() => Value = defaultValue;
    }

    public sealed class ToggleSetting : SingleValueSetting<bool>
    {
        public ToggleSetting(string id, string name, string description, bool defaultValue)
            : base(id, name, description, defaultValue)
        {
        }

        protected override bool LoadValue()
        {
            try
            {
                // A missing key yields the default. If reading throws, for example when the key
                // holds a value of another type, the key is removed so later loads do not fail the
                // same way.
                return Preferences.ContainsKey(Id)
                    ? Preferences.Get(Id, defaultValue)
                    : defaultValue;
            }
            catch
            {
                Preferences.Remove(Id);
                return defaultValue;
            }
        }

        public override void SaveValue() => Preferences.Set(Id, value);
    }

    public sealed class DoubleSetting : SingleValueSetting<double>
    {
        public DoubleSetting(string id, string name, string description, double defaultValue)
            : base(id, name, description, defaultValue)
        {
        }

        protected override double LoadValue()
        {
            try
            {
                return Preferences.ContainsKey(Id)
                    ? Preferences.Get(Id, defaultValue)
                    : defaultValue;
            }
            catch
            {
                Preferences.Remove(Id);
                return defaultValue;
            }
        }

        public override void SaveValue() => Preferences.Set(Id, value);
    }

    public sealed class IntegerSetting : SingleValueSetting<int>
    {
        public IntegerSetting(string id, string name, string description, int defaultValue)
            : base(id, name, description, defaultValue)
        {
        }

        protected override int LoadValue()
        {
            try
            {
                // Preferences.Get already returns the default for a missing key, so this gives the
                // same result as the ContainsKey form used by the other loaders.
                return Preferences.Get(Id, defaultValue);
            }
            catch
            {
                Preferences.Remove(Id);
                return defaultValue;
            }
        }

        public override void SaveValue() => Preferences.Set(Id, value);
    }

    public sealed class StringSetting : SingleValueSetting<string>
    {
        public StringSetting(string id, string name, string description, string defaultValue)
            : base(id, name, description, defaultValue)
        {
        }

        protected override string LoadValue()
        {
            try
            {
                return Preferences.ContainsKey(Id)
                    ? Preferences.Get(Id, defaultValue)
                    : defaultValue;
            }
            catch
            {
                Preferences.Remove(Id);
                return defaultValue;
            }
        }

        public override void SaveValue() => Preferences.Set(Id, value);
    }

    public sealed class RangeIntegerSetting : SingleValueSetting<int>
    {
        public int Min { get; }
        public int Max { get; }

        public RangeIntegerSetting(string key, string displayName, string description, int value, int min, int max)
            : base(key, displayName, description, value)
        {
            Min = min;
            Max = max;
        }

        protected override int LoadValue()
        {
            try
            {
                var result = Preferences.Get(Id, defaultValue);
                // The stored value and the default are both clamped; for example, a stored 15 with
                // Min 0 and Max 10 loads as 10.
                return Math.Clamp(result, Min, Max);
            }
            catch
            {
                Preferences.Remove(Id);
                return defaultValue;
            }
        }

        public override void SaveValue() => Preferences.Set(Id, value);
    }

    public sealed class RangeDoubleSetting : SingleValueSetting<double>
    {
        public double Min { get; }
        public double Max { get; }

        public RangeDoubleSetting(string key, string displayName, string description, double value, double min, double max)
            : base(key, displayName, description, value)
        {
            Min = min;
            Max = max;
        }

        protected override double LoadValue()
        {
            try
            {
                // A stored 2.5 with Min 0.0 and Max 1.0 loads as 1.0. A value inside the range,
                // such as 0.4, is returned unchanged.
                var result = Preferences.Get(Id, defaultValue);
                return Math.Clamp(result, Min, Max);
            }
            catch
            {
                Preferences.Remove(Id);
                return defaultValue;
            }
        }

        public override void SaveValue() => Preferences.Set(Id, value);
    }

    public sealed class LowerUpperDoubleSetting : BindingsNotifierObject, ISettingContainer
    {
        private bool isInitialized = false;
        private double upperValue;
        private double lowerValue;
        private readonly object initLock = new object();

        public LowerUpperDoubleSetting(string id, string name, string description, double min, double max)
        {
            // Rejects an inverted range up front, because the later Math.Clamp calls would throw
            // for it.
            if (min > max) throw new ArgumentOutOfRangeException(nameof(min));

            Id = id ?? throw new ArgumentNullException(nameof(id));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description ?? throw new ArgumentNullException(nameof(description));
            Min = min;
            Max = max;
        }

        public string Id { get; }
        /// <summary>
        /// Both values are stored under keys built from the Id; an Id of "Volume" uses
        /// "Volume.Lower" and "Volume.Upper".
        /// </summary>
        public string LowerId => Id + ".Lower";
        public string UpperId => Id + ".Upper";
        public string Name { get; }
        public string Description { get; }
        public double Min { get; set; }
        public double Max { get; set; }

        public double UpperValue
        {
            get
            {
                InitializeValues();
                return upperValue;
            }
            set
            {
                // Loaded first, so the first read does not overwrite the assigned value.
                InitializeValues();
                SetProperty(ref upperValue, value, includeStackTrace: true);
            }
        }

        public double LowerValue
        {
            get
            {
                InitializeValues();
                return lowerValue;
            }
            set
            {
                InitializeValues();
                SetProperty(ref lowerValue, value, includeStackTrace: true);
            }
        }

        private void InitializeValues()
        {
            // The lock makes concurrent first accesses load the pair only once. The fields
            // themselves are read and written outside it.
            lock (initLock)
            {
                if (isInitialized)
                {
                    return;
                }
                try
                {
                    // A missing key defaults the lower value to Min and the upper to Max, giving
                    // the full range. Stored values are clamped one by one, so nothing here
                    // enforces lower ≤ upper.
                    lowerValue = Math.Clamp(Preferences.Get(LowerId, Min), Min, Max);
                    upperValue = Math.Clamp(Preferences.Get(UpperId, Max), Min, Max);
                }
                catch
                {
                    Preferences.Remove(LowerId);
                    Preferences.Remove(UpperId);
                    lowerValue = Min;
                    upperValue = Max;
                }
                // Set also after the catch path, so a failed read is not retried and the pair
                // stays at Min and Max.
                isInitialized = true;
            }
        }

        public void SaveValue()
        {
            // Loaded first, so saving before any read writes the stored values back, not zeros.
            InitializeValues();
            Preferences.Set(UpperId, upperValue);
            Preferences.Set(LowerId, lowerValue);
        }
    }

    public sealed class EnumSetting<TEnum> : SingleValueSetting<TEnum>, IEnumSetting
        where TEnum : struct
    {
        public EnumSetting(string key, string displayName, string description, TEnum value)
            : base(key, displayName, description, value)
        {
            // TEnum must be an enum type; for any other struct, Enum.GetValues throws and
            // construction fails.
            OptionList = Enum.GetValues(typeof(TEnum));
        }

        public IEnumerable OptionList { get; }

        /// <summary>
        /// Lets callers that do not know TEnum read and assign the value. Anything not boxed as
        /// TEnum, including null or a boxed int, is ignored silently.
        /// </summary>
        object IEnumSetting.Value
        {
            get => Value;
            set
            {
                if (value is TEnum result)
                {
                    Value = result;
                }
            }
        }

        protected override TEnum LoadValue()
        {
            try
            {
                if (Preferences.ContainsKey(Id))
                {
                    // The value is stored as text. TryParse ignores case, so "fast" matches a
                    // member Fast, and numeric text such as "2" also parses.
                    var str = Preferences.Get(Id, defaultValue.ToString());
                    if (Enum.TryParse(typeof(TEnum), str, true, out var result))
                    {
                        return (TEnum)result;
                    }
                }
            }
            catch
            {
                Preferences.Remove(Id);
            }

            // Reached for a missing key, for text that does not parse, and after a failed read;
            // only the failed read removes the key.
            return defaultValue;
        }

        public override void SaveValue()
        {
            // The name is stored rather than the number, so the stored setting keeps the same
            // member even if the numeric values of the enum change.
            var str = value.ToString();
            Preferences.Set(Id, str);
        }
    }
}
