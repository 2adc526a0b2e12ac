// Stand-in for the regional golden-record register: takes the multipart upload of registry.zip with Basic auth and keeps each archive received.
using System.IO.Compression;
using System.Text;

string port = args.Length > 0 ? args[0] : "8399";
string dir = Path.GetFullPath(args.Length > 1 ? args[1] : "goldenrecord");
string received = Path.Combine(dir, "received");
Directory.CreateDirectory(received);
string[] known = { "persons.csv", "relations.csv", "vehicles.csv", "license.csv" };

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();

// Accounts are the lines "login:password" of accounts.txt in the folder; without them every upload is refused as unauthorized.
app.MapPost("/{**path}", async (HttpRequest request, HttpResponse response) =>
{
    string auth = request.Headers.Authorization.ToString();
    string login = null;
    try { login = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])) : null; } catch (FormatException) { }
    string accounts = Path.Combine(dir, "accounts.txt");
    if (login == null || !File.Exists(accounts) || !File.ReadAllLines(accounts).Contains(login)) return Results.StatusCode(401);
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.GetFile("file") : null;
    byte[] data = null;
    string[] names = null;
    if (file != null)
    {
        using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        data = memory.ToArray();
        try { using var zip = new ZipArchive(new MemoryStream(data)); names = zip.Entries.Select(e => e.FullName).ToArray(); } catch (InvalidDataException) { }
    }
    if (names == null) { response.Headers["WRONG_FORMAT"] = "1"; return Results.StatusCode(422); }
    if (!names.Contains("persons.csv") || !names.Contains("relations.csv") || names.Except(known).Any()) { response.Headers["WRONG_FILES"] = "1"; return Results.StatusCode(422); }
    string name = Path.Combine(received, $"{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}");
    File.WriteAllBytes(name + ".zip", data);
    File.WriteAllText(name + ".txt", $"Login: {login.Split(':')[0]}\nDataRelevance: {request.Headers["DataRelevance"]}\nPath: {request.Path}\n");
    return Results.Ok();
});

app.Start();
Console.WriteLine($"golden-record stand-in on 127.0.0.1:{port}, folder {dir}");
app.WaitForShutdown();
