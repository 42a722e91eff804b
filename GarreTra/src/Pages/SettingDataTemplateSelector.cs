/*
 * Chooses the display template for each item in a settings list by matching the item's runtime
 * type against eight assignable template properties. Any item of another type raises
 * NotSupportedException.
 */
using System;
using GarreTra.User;
using Xamarin.Forms;

namespace GarreTra.Pages
{
    public sealed class SettingDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template starts as null, with the nullable warning suppressed, so all eight must be
        /// assigned before items are shown, or the selector returns null for that type.
        /// </summary>
        public DataTemplate ToggleSettingTemplate { get; set; } = null!;
        public DataTemplate StringSettingTemplate { get; set; } = null!;
        public DataTemplate DoubleSettingTemplate { get; set; } = null!;
        public DataTemplate IntegerSettingTemplate { get; set; } = null!;
        public DataTemplate RangeIntegerSettingTemplate { get; set; } = null!;
        public DataTemplate RangeDoubleSettingTemplate { get; set; } = null!;
        public DataTemplate LowerUpperDoubleSettingTemplate { get; set; } = null!;
        public DataTemplate EnumSettingTemplate { get; set; } = null!;

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Cases are tested top to bottom and the first matching type wins, so if one setting
            // type derives from another, the derived case must stay above its base.
            return item switch
            {
                ToggleSetting => ToggleSettingTemplate,
                DoubleSetting => DoubleSettingTemplate,
                StringSetting => StringSettingTemplate,
                IntegerSetting => IntegerSettingTemplate,
                RangeIntegerSetting => RangeIntegerSettingTemplate,
                RangeDoubleSetting => RangeDoubleSettingTemplate,
                LowerUpperDoubleSetting => LowerUpperDoubleSettingTemplate,
                IEnumSetting => EnumSettingTemplate,
                _ => throw new NotSupportedException()
            };
        }
    }
}
