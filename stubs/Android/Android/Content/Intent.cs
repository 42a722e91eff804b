// Stand-in for Android.Content.Intent and ActivityFlags: an action, data, flags and (for an explicit
// intent) the component type, which is how StartService finds the service to create.
using System;

namespace Android.Content
{
    /// <summary>
    /// Explicit intents here keep only the component Type, which StartService reads, instead of
    /// Android's ComponentName.
    /// </summary>
    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// packageContext is ignored here, while Android reads its package name.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        public string Action { get; private set; }

        public Net.Uri Data { get; }

        public ActivityFlags Flags { get; private set; }

        internal Type ComponentType { get; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public override string ToString() =>
            "Intent {"
            + (Action != null ? $" act={Action}" : string.Empty)
            + (Data != null ? $" dat={Data}" : string.Empty)
            + (Flags != 0 ? $" flg={Flags}" : string.Empty)
            + (ComponentType != null ? $" cmp={ComponentType.Name}" : string.Empty)
            + " }";
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
    }
}
