// Stand-in for the slots API (equeue): login with a session cookie, and the appointments booked by an application.
using System.Collections.Concurrent;

string port = args.Length > 0 ? args[0] : "8395";
string dir = Path.GetFullPath(args.Length > 1 ? args[1] : "slots");
string appointments = Path.Combine(dir, "appointments");
Directory.CreateDirectory(appointments);
var sessions = new ConcurrentDictionary<string, bool>();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();

void Record(HttpRequest request) => File.AppendAllText(Path.Combine(dir, "requests.txt"), $"{request.Method} {request.Path}{request.QueryString} Cookie: {request.Headers.Cookie}\n");

// Accounts are the lines "login:password" of accounts.txt in the folder; without them every login is refused.
app.MapGet("/login", (HttpRequest request, HttpResponse response) =>
{
    Record(request);
    string accounts = Path.Combine(dir, "accounts.txt");
    if (!File.Exists(accounts) || !File.ReadAllLines(accounts).Contains(request.Query["username"] + ":" + request.Query["password"])) return Results.StatusCode(401);
    string session = Guid.NewGuid().ToString("N");
    sessions[session] = true;
    response.Headers.SetCookie = $"SESSION={session}; Path=/; HttpOnly";
    return Results.Json(new { status = "ok" });
});

// The appointments of an application are the JSON array in appointments/<orderid>.json; without it the application has booked none.
app.MapGet("/equeue/appointments", (HttpRequest request) =>
{
    Record(request);
    if (!sessions.ContainsKey(request.Cookies["SESSION"] ?? "")) return Results.StatusCode(401);
    string file = Path.Combine(appointments, Path.GetFileName(request.Query["orderid"].ToString()) + ".json");
    return Results.Text(File.Exists(file) ? File.ReadAllText(file) : "[]", "application/json");
});

app.Start();
Console.WriteLine($"slots stand-in on 127.0.0.1:{port}, folder {dir}");
app.WaitForShutdown();
