/*
 * Holds the app's default web address as a compile-time constant.
 */
namespace GarreTra
{
    public static class WebUrls
    {
        public const string DefaultUrl = "https://app.example/";
    }
}
