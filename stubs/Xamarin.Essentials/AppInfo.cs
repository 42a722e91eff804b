// Stand-in for Xamarin.Essentials.AppInfo: the version comes from the app assembly ("GarreTra", or the
// entry assembly when GarreTra cannot be loaded) as an Android package's would: VersionString is the
// assembly's version (Version in GarreTra.csproj, e.g. "2.0.6") and BuildString the last part of its
// file version (FileVersion 2.0.6.206 gives "206"), always a plain integer.
using System;
using System.Linq;
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        private const string AppAssemblyName = "GarreTra";

        public static string VersionString
        {
            get
            {
                var assembly = AppAssembly;
                var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrEmpty(informational))
                    return informational.Split('+')[0];
                return assembly?.GetName().Version?.ToString(3) ?? "1.0.0";
            }
        }

        public static string BuildString
        {
            get
            {
                var assembly = AppAssembly;
                var fileVersion = assembly?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                if (Version.TryParse(fileVersion, out var version) && version.Revision >= 0)
                    return version.Revision.ToString();
                var revision = assembly?.GetName().Version?.Revision ?? 0;
                return Math.Max(revision, 0).ToString();
            }
        }

        private static Assembly AppAssembly
        {
            get
            {
                var loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == AppAssemblyName);
                if (loaded != null)
                    return loaded;
                try
                {
                    return Assembly.Load(new AssemblyName(AppAssemblyName));
                }
                catch (Exception)
                {
                    return Assembly.GetEntryAssembly();
                }
            }
        }
    }
}
