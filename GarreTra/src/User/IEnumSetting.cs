using System.Collections;

namespace GarreTra.User
{
    public interface IEnumSetting : ISettingContainer
    {
        /// <summary>
        /// The list is non-generic, so its elements come back as object.
        /// </summary>
        IEnumerable OptionList { get; }
        object? Value { get; set; } // most UI frameworks requires array element of enum, not enum itself
    }
}
