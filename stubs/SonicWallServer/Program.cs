// Stand-in for the web UI of a SonicWall firewall on SonicOS 6.x, written from the callers in src/Services/Firewall/SonicWall
// (SonicWall6xClient, SonicWallCrypto): the login form and digest, the encrypted session id, the DHCP server page, the
// reservation form posts and the lease list. Serves HTTPS with a self-signed certificate made at start.
// Started with --data FILE (users, scopes, reservations and leases as JSON); changes are kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var data = JsonSerializer.Deserialize<FirewallData>(File.ReadAllText(args[Array.IndexOf(args, "--data") + 1]), JsonSerializerOptions.Web)!;

using var key = RSA.Create(2048);
var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();

// Login challenges handed out by auth1.html, by their id; live sessions, by SessId, with their form token.
var challenges = new ConcurrentDictionary<string, (string Param1, string Param2)>();
var sessions = new ConcurrentDictionary<string, string>();

string? Session(HttpRequest request) =>
    request.Cookies.TryGetValue("SessId", out var id) && sessions.ContainsKey(id) ? id : null;

IResult Expired() => Results.Content("<html><body>Your session has expired (expired session).</body></html>", "text/html", statusCode: 401);

app.MapGet("/auth1.html", () =>
{
    var (id, param1, param2) = (Hex(8), Hex(16), Hex(16));
    challenges[id] = (param1, param2);
    return Results.Content($"""
        <html><body><FORM NAME="standardPass" ACTION="auth.cgi" METHOD="POST">
        <INPUT TYPE="hidden" NAME="param1" VALUE="{param1}"><INPUT TYPE="hidden" NAME="param2" VALUE="{param2}">
        <input type="hidden" name="id" value="{id}"><INPUT TYPE="text" NAME="uName"><INPUT TYPE="password" NAME="pwd">
        </FORM></body></html>
        """, "text/html");
});

app.MapPost("/auth.cgi", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var user = data.Users.FirstOrDefault(u => u.Name == form["uName"]);
    if (!challenges.TryRemove(form["id"].ToString(), out var challenge) || challenge.Param1 != form["param1"] || user == null
        || Digest(form["id"]!, user.Password, challenge.Param1) != form["digest"])
    {
        return Results.Content("<html><body>Incorrect name/password.</body></html>", "text/html", statusCode: 401);
    }

    var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    sessions[sessionId] = Hex(16);
    return Results.Content($"""
        <html><script>var sessIdStr = "{EncryptSessionId(sessionId, challenge.Param2, user.Password)}"; var url = 'main.html';</script></html>
        """, "text/html");
});

app.MapGet("/getJsonData.json", (HttpRequest request, string dataSet) =>
    Session(request) == null ? Expired()
    : dataSet == "dhcpServerLeases" ? Results.Json(new { leases = data.Leases })
    : Results.NotFound());

app.MapGet("/dhcpServerView.html", (HttpRequest request) =>
{
    if (Session(request) is not { } session) return Expired();

    var page = new StringBuilder($"<html><body><form name=\"dhcpForm\"><input type=\"hidden\" name=\"csrfToken\" value=\"{sessions[session]}\"></form>\n<script>\n");
    lock (data)
    {
        foreach (var s in data.Scopes)
            page.AppendLine(AddrObj(s.Id, "dynamic", s.RangeStart, s.RangeEnd, "", "", s.Enabled, s.Interface, s.Gateway, s.SubnetMask, ""));
        foreach (var r in data.Reservations)
            page.AppendLine(AddrObj(r.Id, "static", "", "", r.IpAddress, r.MacAddress, r.Enabled, r.Interface, "", "", r.Name));
    }
    foreach (var l in data.Leases)
        page.AppendLine($"dhcpArray.push(new dhcpObj('{l.IpAddress}','{l.LeaseExpires}','{l.EthernetAddress}','{l.Hostname}'));");
    return Results.Content(page.Append("</script></body></html>").ToString(), "text/html");
});

// The DHCP server form: dhcpIndex -1 adds a static entry, an entry's id saves over it.
app.MapPost("/main.cgi", async (HttpRequest request) =>
{
    if (Session(request) is not { } session) return Expired();

    var form = await request.ReadFormAsync();
    if (form["csrfToken"] != sessions[session]) return Results.StatusCode(403);
    if (!int.TryParse(form["dhcpIndex"], out var index)) return Results.BadRequest();

    lock (data)
    {
        var entry = index < 0
            ? new Reservation { Id = data.Scopes.Select(s => s.Id).Concat(data.Reservations.Select(r => r.Id)).DefaultIfEmpty(0).Max() + 1 }
            : data.Reservations.FirstOrDefault(r => r.Id == index);
        if (entry == null) return Results.NotFound();
        // An address another static entry holds is refused on a page of its own; nothing is saved.
        if (data.Reservations.Any(r => r != entry && r.IpAddress == form["dhcp_static_ip"]))
            return Results.Content("<html><body>Error: IP address already in use by another static entry.</body></html>", "text/html");
        if (index < 0) data.Reservations.Add(entry);

        entry.Name = form["dhcp_static_name"].ToString();
        entry.IpAddress = form["dhcp_static_ip"].ToString();
        entry.MacAddress = form["dhcp_static_hw"].ToString();
        entry.Enabled = form["scopeActive"] == "on";
        entry.Interface = form["iface"] == "-1" ? "X0" : form["iface"].ToString();
    }
    return Results.Content("<html><body>Settings saved.</body></html>", "text/html");
});

app.Run();

static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

// MD5 over the bytes of the hex id, the password and the bytes of the hex challenge, as lower-case hex.
static string Digest(string id, string password, string param1) => Convert.ToHexString(MD5.HashData(
    [.. Convert.FromHexString(id), .. Encoding.UTF8.GetBytes(password), .. Convert.FromHexString(param1)])).ToLowerInvariant();

// "{timestamp}:{byte count}{bytes}", the session id's bytes XORed with SHA-1 over the hex timestamp, the ASCII of the
// page seed (lower-case hex MD5 of param2 and the password) and the password's UTF-8 bytes.
static string EncryptSessionId(string sessionId, string param2, string password)
{
    var seed = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(param2 + password))).ToLowerInvariant();
    var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("x8");
    var mask = SHA1.HashData([.. Convert.FromHexString(stamp), .. Encoding.ASCII.GetBytes(seed), .. Encoding.UTF8.GetBytes(password)]);
    var plain = Convert.FromHexString(sessionId);
    return $"{stamp}:{plain.Length:x2}{Convert.ToHexString(plain.Select((b, i) => (byte)(b ^ mask[i])).ToArray())}";
}

// One entry of the page's dhcpAddrArray: id, type, range start and end, address, MAC, enabled, interface, gateway,
// mask and name at the places the web UI's dhcpAddrObj takes them; the other arguments are left empty.
static string AddrObj(int id, string type, string start, string end, string ip, string mac, bool enabled, string iface, string gateway, string mask, string name)
{
    var a = Enumerable.Repeat("''", 29).ToArray();
    (a[0], a[1], a[2], a[3], a[4], a[5], a[6]) = (id.ToString(), $"'{type}'", $"'{start}'", $"'{end}'", $"'{ip}'", $"'{mac}'", enabled ? "'1'" : "'0'");
    (a[9], a[10], a[11], a[28]) = ($"'{iface}'", $"'{gateway}'", $"'{mask}'", $"'{name}'");
    return $"dhcpAddrArray.push(new dhcpAddrObj({string.Join(",", a)}));";
}

class FirewallData
{
    public List<User> Users { get; set; } = [];
    public List<Scope> Scopes { get; set; } = [];
    public List<Reservation> Reservations { get; set; } = [];
    public List<Lease> Leases { get; set; } = [];
}

record User(string Name, string Password);

record Scope(int Id, string Interface, string RangeStart, string RangeEnd, string Gateway, string SubnetMask, bool Enabled);

record Lease(string IpAddress, string EthernetAddress, string Hostname, string Type, string LeaseExpires);

class Reservation
{
    public int Id { get; set; }
    public string Interface { get; set; } = "X0";
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public bool Enabled { get; set; } = true;
}
