// Stand-in for Android.Content.PM's ConfigChanges, ScreenOrientation and Permission: the values
// MainActivity names (the first two only describe it to the manifest; Permission is a permission
// request's result).
using System;

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x0080,
        ScreenLayout = 0x0100,
        UiMode = 0x0200,
        ScreenSize = 0x0400,
        SmallestScreenSize = 0x0800,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public enum Permission
    {
        Granted = 0,
    }
}
