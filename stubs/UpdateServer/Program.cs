/*
 * Stand-in for the update server, which this project doesn't hold: a small working server that
 * serves only what FrmFileVersion calls. Files live in a data folder (the "data" setting, default
 * UpdateServerData in the current directory), where the backslashes of a name become subfolders.
 *   GET  Down?name=N        the bytes of file N, 404 when there is none
 *   POST UpLoad?name=N      stores the one file of a multipart/form-data body as N
 *   POST DeleteFile?name=N  deletes N
 *   POST AppReleaseLog      appends the JSON release record as one line to AppReleaseLog.txt
 * The names match case-insensitively, whatever slashes lead them (Server + "\\UpLoad" arrives as
 * "//UpLoad").
 */
var app = WebApplication.Create(args);
string dataFolder = Path.GetFullPath(app.Configuration["data"] ?? "UpdateServerData");
Directory.CreateDirectory(dataFolder);

string PathOf(string name) => Path.Combine(dataFolder, Path.Combine(name.Split('\\', '/')));

app.Run(async context =>
{
    var request = context.Request;
    string name = request.Query["name"];
    switch (request.Path.Value.TrimStart('/').ToLowerInvariant())
    {
        case "down":
            if (string.IsNullOrEmpty(name) || !File.Exists(PathOf(name)))
            {
                context.Response.StatusCode = 404;
                return;
            }
            await context.Response.SendFileAsync(PathOf(name));
            return;
        case "upload":
            var form = await request.ReadFormAsync();
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            using (var stream = File.Create(PathOf(name)))
            {
                await form.Files[0].CopyToAsync(stream);
            }
            return;
        case "deletefile":
            if (File.Exists(PathOf(name)))
            {
                File.Delete(PathOf(name));
            }
            return;
        case "appreleaselog":
            using (var reader = new StreamReader(request.Body))
            {
                string record = await reader.ReadToEndAsync();
                await File.AppendAllTextAsync(Path.Combine(dataFolder, "AppReleaseLog.txt"), record.Trim() + Environment.NewLine);
            }
            return;
        default:
            context.Response.StatusCode = 404;
            return;
    }
});

app.Run();
