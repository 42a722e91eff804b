// Stand-in for Android.Runtime.ResourceIdManager: on a phone it fills the app's Resource ids from the
// Android resources; there are none here, so UpdateIdValues has nothing to do.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
