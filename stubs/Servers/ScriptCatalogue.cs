// Stands in for the script catalogue, https://api.garretra.com/api_scripts/getListByScene, that WebPage asks
// for a scene's scripts, and for the site https://garretra.com/scripts/... that serves the linked funscripts.
using Microsoft.AspNetCore.Http;

namespace GarreTra.Stubs.Servers;

internal sealed class ScriptCatalogue(ServersData data, AuthService auth)
{
    public async Task<IResult> GetListBySceneAsync(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var bearer = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        if (auth.BySession(bearer) == null)
            return Results.Json(new { code = 401, status = "Unauthorized: sign in first", list = Array.Empty<object>() },
                statusCode: 401);

        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        var sceneId = form["sceneId"].ToString();
        var project = form["project"].ToString();
        var scene = data.Scenes.FirstOrDefault(s => s.SceneId == sceneId && s.Project == project);
        return scene == null
            ? Results.Json(new { code = 404, status = $"No scene {sceneId} in project {project}", list = Array.Empty<object>() })
            : Results.Json(new
            {
                code = 200,
                status = scene.Scripts.Count == 0 ? "No scripts for this scene" : "OK",
                list = scene.Scripts
            });
    }

    public IResult GetScript(string file)
    {
        var path = Path.Combine(ServersData.DataFolder, "scripts", Path.GetFileName(file));
        return File.Exists(path)
            ? Results.Bytes(File.ReadAllBytes(path), "application/json")
            : Results.NotFound();
    }
}
