/*
 * A setting exposing one read-only value; covariant, so a setting of a derived value type converts
 * to one of its base type.
 */
namespace GarreTra.User
{

    public interface ISingleValueSetting<out TValue> : ISettingContainer
    {
        TValue Value { get; }
    }
}
