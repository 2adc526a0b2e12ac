// Stand-in for the regional SMEV queue of Arkhangelsk (SMEV 29): hands out the statements put into its folder and keeps each request it got.
using System.Text;

string port = args.Length > 0 ? args[0] : "8429";
string dir = Path.GetFullPath(args.Length > 1 ? args[1] : "smev29");
string queue = Path.Combine(dir, "queue");
string sent = Path.Combine(dir, "sent");
Directory.CreateDirectory(queue);
Directory.CreateDirectory(sent);
var gate = new object();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();

// Each statement is one file queue/*.xml (one XML element); a request takes all of them in name order, moves them to sent/ and gets
// them inside <Заявления>; with none waiting the list is empty. Every request is appended to requests.txt.
app.MapGet("/{**path}", (HttpRequest request) =>
{
    var body = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><Заявления>");
    lock (gate)
    {
        File.AppendAllText(Path.Combine(dir, "requests.txt"), $"GET {request.Path}{request.QueryString}\n");
        foreach (var file in Directory.GetFiles(queue, "*.xml").OrderBy(x => x, StringComparer.Ordinal))
        {
            body.Append(File.ReadAllText(file));
            File.Move(file, Path.Combine(sent, Path.GetFileName(file)), true);
        }
    }
    body.Append("</Заявления>");
    return Results.Content(body.ToString(), "application/xml; charset=utf-8");
});

app.Start();
Console.WriteLine($"SMEV 29 queue stand-in on 127.0.0.1:{port}, folder {dir}");
app.WaitForShutdown();
