/*
 * Identity, display name, description and save call shared by user settings.
 */
namespace GarreTra.User
{

    public interface ISettingContainer
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        void SaveValue();
    }
}
