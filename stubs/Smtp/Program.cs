// Stand-in for the SMTP server of the RPGU letters: ESMTP with STARTTLS and AUTH LOGIN on 127.0.0.1, keeping each letter it receives.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

int port = args.Length > 0 ? int.Parse(args[0]) : 2525;
string dir = Path.GetFullPath(args.Length > 1 ? args[1] : "smtp");
string received = Path.Combine(dir, "received");
Directory.CreateDirectory(received);

// A certificate made at each start for 127.0.0.1; its public part goes to cert.pem for the machine to trust.
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
san.AddDnsName("localhost");
san.AddDnsName("127.0.0.1");
request.CertificateExtensions.Add(san.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
File.WriteAllText(Path.Combine(dir, "cert.pem"), created.ExportCertificatePem() + "\n");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"smtp stand-in on 127.0.0.1:{port}, folder {dir}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Session(client));
}

// Accounts are the lines "login:password" of accounts.txt in the folder; without them every login is refused.
async Task Session(TcpClient client)
{
    using var _ = client;
    Stream stream = client.GetStream();
    var (reader, writer) = Open(stream);
    string login = null, from = null;
    var to = new List<string>();
    try
    {
        await writer.WriteLineAsync("220 127.0.0.1 ESMTP stand-in");
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant();
            string rest = line.Length > verb.Length ? line[(verb.Length + 1)..] : "";
            switch (verb)
            {
                case "EHLO":
                    await writer.WriteLineAsync("250-127.0.0.1");
                    await writer.WriteLineAsync(stream is SslStream ? "250-AUTH LOGIN" : "250-STARTTLS");
                    await writer.WriteLineAsync("250 8BITMIME");
                    break;
                case "STARTTLS":
                    await writer.WriteLineAsync("220 Ready to start TLS");
                    var ssl = new SslStream(stream);
                    #pragma warning disable SYSLIB0039
                    await ssl.AuthenticateAsServerAsync(certificate, false, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, false);
#pragma warning restore SYSLIB0039
                    stream = ssl;
                    (reader, writer) = Open(stream);
                    break;
                case "AUTH" when stream is SslStream && rest.Equals("LOGIN", StringComparison.OrdinalIgnoreCase):
                    await writer.WriteLineAsync("334 VXNlcm5hbWU6");
                    string user = Decode(await reader.ReadLineAsync());
                    await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                    string password = Decode(await reader.ReadLineAsync());
                    string accounts = Path.Combine(dir, "accounts.txt");
                    if (File.Exists(accounts) && File.ReadAllLines(accounts).Contains(user + ":" + password))
                    {
                        login = user;
                        await writer.WriteLineAsync("235 Authentication successful");
                    }
                    else
                    {
                        await writer.WriteLineAsync("535 Authentication credentials invalid");
                    }
                    break;
                case "MAIL":
                    if (login == null)
                    {
                        await writer.WriteLineAsync("530 Authentication required");
                        break;
                    }
                    from = Address(rest);
                    to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                // RCPT is answered 250 even before MAIL and without a login here, where a standard
                // SMTP server answers 503 to RCPT outside a mail transaction.
                case "RCPT":
                    to.Add(Address(rest));
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "DATA":
                    if (from == null || to.Count == 0)
                    {
                        await writer.WriteLineAsync("503 Bad sequence of commands");
                        break;
                    }
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    // A connection that closes before the lone dot still has its partial letter
                    // kept by Keep, where a standard SMTP server drops a letter that was never
                    // ended.
                    while ((line = await reader.ReadLineAsync()) != null && line != ".")
                    {
                        data.Append(line.StartsWith('.') ? line[1..] : line).Append("\r\n");
                    }
                    Keep(login, from, to, data.ToString());
                    from = null;
                    await writer.WriteLineAsync("250 OK: queued");
                    break;
                case "RSET":
                    from = null;
                    to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 Bye");
                    return;
                // HELO, NOOP and VRFY get 502 here like any other unknown verb, although a
                // standard SMTP server must accept them.
                default:
                    await writer.WriteLineAsync("502 Command not implemented");
                    break;
            }
        }
    }
    catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException)
    {
        Console.WriteLine("session: " + e);
    }
}

static (StreamReader, StreamWriter) Open(Stream stream)
{
    return (new StreamReader(stream, Encoding.UTF8, false, 1024, true), new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\r\n", AutoFlush = true });
}

static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? ""));

static string Address(string text) => Regex.Match(text, "<([^>]*)>").Groups[1].Value;

// Each letter is kept twice: as received (.eml) and read (.txt: sender, recipients, decoded subject, a blank line, decoded text).
void Keep(string login, string from, List<string> to, string data)
{
    string name = Path.Combine(received, $"{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}");
    File.WriteAllText(name + ".eml", data);
    int split = data.IndexOf("\r\n\r\n", StringComparison.Ordinal);
    string head = Regex.Replace(split < 0 ? data : data[..split], @"\r\n[ \t]+", " ");
    string body = split < 0 ? "" : data[(split + 4)..];
    string Header(string field) => Regex.Match(head, "^" + field + @":\s*(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.TrimEnd('\r');
    string encoding = Header("Content-Transfer-Encoding").ToLowerInvariant();
    var charset = Encoding.GetEncoding(Regex.Match(Header("Content-Type"), "charset=\"?([^\";]+)").Groups[1].Value is { Length: > 0 } c ? c : "utf-8");
    string text = encoding == "base64" ? charset.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")))
        : encoding == "quoted-printable" ? charset.GetString(QuotedPrintable(body))
        : body;
    string subject = Regex.Replace(Header("Subject"), @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=\s*", m =>
        Encoding.GetEncoding(m.Groups[1].Value).GetString(m.Groups[2].Value.ToUpperInvariant() == "B"
            ? Convert.FromBase64String(m.Groups[3].Value)
            : QuotedPrintable(m.Groups[3].Value.Replace('_', ' '))));
    File.WriteAllText(name + ".txt", $"Login: {login}\nFrom: {from}\nTo: {string.Join(", ", to)}\nSubject: {subject}\n\n{text.TrimEnd('\r', '\n')}\n");
}

static byte[] QuotedPrintable(string text)
{
    var bytes = new List<byte>();
    text = text.Replace("=\r\n", "");
    for (int i = 0; i < text.Length; i++)
    {
        if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
        {
            bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
            i += 2;
        }
        else
        {
            bytes.AddRange(Encoding.UTF8.GetBytes(text[i].ToString()));
        }
    }
    return bytes.ToArray();
}
