// Stands in for the servers' own databases: the accounts, scene table, store credentials and Handy devices,
// read from data/servers.json beside the program.
using System.Text.Json;

namespace GarreTra.Stubs.Servers;

public sealed class ServersData
{
    public List<Account> Accounts { get; set; } = new();
    public List<Scene> Scenes { get; set; } = new();
    public StoreCredentials Store { get; set; } = new();
    public HandyData Handy { get; set; } = new();

    public static string DataFolder => Path.Combine(AppContext.BaseDirectory, "data");

    public static ServersData Load() =>
        JsonSerializer.Deserialize<ServersData>(File.ReadAllText(Path.Combine(DataFolder, "servers.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}

public sealed class Account
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string Token { get; set; } = "";
    public string UserName { get; set; } = "";
    /// <summary>1 for a usable account, the server's negative code for a blocked, deleted or disabled one.</summary>
    public int Status { get; set; }
    public string CryptoKey { get; set; } = "";
}

public sealed class Scene
{
    public string SceneId { get; set; } = "";
    public string Project { get; set; } = "";
    public List<SceneScript> Scripts { get; set; } = new();
}

public sealed class SceneScript
{
    public string Title { get; set; } = "";
    public string Link { get; set; } = "";
}

public sealed class StoreCredentials
{
    public string AccessKey { get; set; } = "";
    public string Secret { get; set; } = "";
}

public sealed class HandyData
{
    public List<HandyDeviceData> Devices { get; set; } = new();
}

public sealed class HandyDeviceData
{
    public string Key { get; set; } = "";
}
