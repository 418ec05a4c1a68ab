// Stand-in for the OvrC cloud API that src/Services/OvrC calls: sign-in and token refresh, locations,
// device lookup by MAC, device rename and WattBox outlet control. Users, locations and devices come from
// the JSON file given with --data FILE; changes are kept in memory. Written from the callers in src/.
using System.Collections.Concurrent;
using System.Text.Json;

var dataPath = args[Array.IndexOf(args, "--data") + 1];
var data = JsonSerializer.Deserialize<OvrCData>(File.ReadAllText(dataPath), JsonSerializerOptions.Web)!;
var accessTokens = new ConcurrentDictionary<string, DateTime>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
const int ExpiresIn = 3600;

var app = WebApplication.CreateBuilder(args).Build();

// Every call but login and refresh needs a Bearer token that login or refresh issued and that has not expired.
app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
    if (context.Request.Path.Value is "/v1/users/login" or "/v1/auth/refresh"
        || (accessTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow))
    {
        await next(context);
        return;
    }

    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    await context.Response.WriteAsJsonAsync(new { message = "Invalid or expired access token" });
});

app.MapPost("/v1/users/login", (LoginRequest body) =>
    data.Users.Any(u => string.Equals(u.Username, body.Username, StringComparison.OrdinalIgnoreCase) && u.Password == body.Password)
        ? Results.Ok(IssueTokens())
        : Results.Json(new { message = "Invalid username or password" }, statusCode: StatusCodes.Status401Unauthorized));

// A refresh token is good for one refresh.
app.MapPost("/v1/auth/refresh", (RefreshRequest body) =>
    refreshTokens.TryRemove(body.RefreshToken ?? "", out _)
        ? Results.Ok(IssueTokens())
        : Results.Json(new { message = "Invalid refresh token" }, statusCode: StatusCodes.Status401Unauthorized));

app.MapGet("/v1/locations", (int offset, int limit) =>
{
    lock (data)
    {
        return Results.Ok(new
        {
            items = data.Locations.Skip(offset).Take(limit).Select(l => new
            {
                l.CustomerId,
                l.CustomerName,
                l.Address,
                l.Timezone,
                deviceCount = data.Devices.Count(d => d.LocationId == l.CustomerId),
                onlineCount = data.Devices.Count(d => d.LocationId == l.CustomerId && d.Online),
                offlineCount = data.Devices.Count(d => d.LocationId == l.CustomerId && !d.Online)
            }).ToList()
        });
    }
});

// A device already claimed in a location answers 409 with where it is claimed.
app.MapGet("/v3/devices/find", (string macAddress, string searchOrigin) =>
{
    lock (data)
    {
        if (data.Locations.All(l => l.CustomerId != searchOrigin))
        {
            return Results.Json(new { message = "Unknown searchOrigin" }, statusCode: StatusCodes.Status400BadRequest);
        }

        var device = data.Devices.FirstOrDefault(d => Mac(d.MacAddress) == Mac(macAddress));
        if (device == null)
        {
            return Results.Json(new { success = false, error = new { code = "NOT_FOUND", message = "No device with that MAC address" } },
                statusCode: StatusCodes.Status404NotFound);
        }

        var location = data.Locations.FirstOrDefault(l => l.CustomerId == device.LocationId);
        return Results.Json(new
        {
            device.MacAddress,
            device.Model,
            device.Type,
            device.Brand,
            claim_info = new[]
            {
                new { device.DeviceId, deviceName = device.Name, lanAddress = device.LanAddress, device.LocationId, location = location?.CustomerName }
            }
        }, statusCode: StatusCodes.Status409Conflict);
    }
});

app.MapPut("/v1/devices", (RenameRequest body) =>
{
    lock (data)
    {
        var device = data.Devices.FirstOrDefault(d => d.DeviceId == body.DeviceId);
        if (device == null || string.IsNullOrWhiteSpace(body.Name))
        {
            return Results.NotFound(new { message = "No device with that deviceId, or no name" });
        }

        device.Name = body.Name;
        return Results.Ok(new { deviceId = device.DeviceId, name = device.Name });
    }
});

app.MapGet("/v1/wattbox/alloutletsconfig", (string deviceId) => WithWattBox(deviceId, device => Results.Ok(new
{
    message = new { code = 0, description = "Outlet configuration", title = "Success" },
    dateTime = DateTime.UtcNow.ToString("s"),
    deviceId = device.DeviceId,
    outlets = device.Outlets.Select((o, i) => new
    {
        number = i + 1,
        o.Name,
        o.OutletMethod,
        o.State,
        amperage = o.State == "ON" ? o.Current / 10.0 : 0,
        o.PowerOnDelay
    }).ToList()
})));

// Readings are those of the data file for outlets that are on, and 0 for outlets that are off.
app.MapGet("/v1/wattbox/status", (string deviceId) => WithWattBox(deviceId, device =>
{
    var power = device.Outlets.Select(o => o.State == "ON" ? o.Power : 0).ToList();
    var current = device.Outlets.Select(o => o.State == "ON" ? o.Current : 0).ToList();
    return Results.Ok(new
    {
        powerValue = power.Sum(),
        currentValue = current.Sum(),
        voltageValue = device.Voltage,
        dateTime = DateTime.UtcNow,
        outletPower = power,
        outletCurrent = current,
        outletStatus = device.Outlets.Select(o => o.State == "ON").ToList()
    });
}));

// on/off of an outlet already in that state is refused as "not in an appropriate state"; a reset
// leaves the outlet on. A DISABLED outlet takes no command, a RESET_ONLY outlet only resets.
app.MapPost("/v1/wattbox/outlet/{command}", (string command, OutletRequest body) => WithWattBox(body.DeviceId, device =>
{
    if (command is not ("on" or "off" or "reset") || body.Outlet < 1 || body.Outlet > device.Outlets.Count)
    {
        return Results.NotFound(new { message = "No such outlet or command" });
    }

    var outlet = device.Outlets[body.Outlet - 1];
    var wanted = command == "off" ? "OFF" : "ON";
    if (outlet.OutletMethod == "DISABLED" || (outlet.OutletMethod == "RESET_ONLY" && command != "reset"))
    {
        return Results.BadRequest(new { message = $"Outlet {body.Outlet} is {outlet.OutletMethod} and takes no {command}" });
    }

    if (command != "reset" && outlet.State == wanted)
    {
        return Results.BadRequest(new { message = $"Outlet {body.Outlet} is not in an appropriate state for {command}" });
    }

    outlet.State = wanted;
    return Results.Ok(new { message = "Success" });
}));

app.MapPut("/v1/wattbox/alloutletsconfig", (ConfigRequest body) => WithWattBox(body.DeviceId, device =>
{
    if (body.Outlets.Any(o => o.Number < 1 || o.Number > device.Outlets.Count
        || o.OutletMethod is not ("ENABLED" or "DISABLED" or "RESET_ONLY") || o.PowerOnDelay is < 1 or > 600))
    {
        return Results.BadRequest(new { message = "Invalid outlet configuration" });
    }

    foreach (var item in body.Outlets)
    {
        var outlet = device.Outlets[item.Number - 1];
        (outlet.Name, outlet.OutletMethod, outlet.PowerOnDelay) = (item.Name, item.OutletMethod, item.PowerOnDelay);
    }

    return Results.Ok(new { message = "Success" });
}));

app.Run();

object IssueTokens()
{
    var access = Guid.NewGuid().ToString("N");
    var refresh = Guid.NewGuid().ToString("N");
    accessTokens[access] = DateTime.UtcNow.AddSeconds(ExpiresIn);
    refreshTokens[refresh] = true;
    return new { accessToken = access, refreshToken = refresh, expiresIn = ExpiresIn };
}

IResult WithWattBox(string deviceId, Func<OvrCDevice, IResult> handle)
{
    lock (data)
    {
        var device = data.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
        return device is { Outlets.Count: > 0 } ? handle(device) : Results.NotFound(new { message = "No WattBox with that deviceId" });
    }
}

static string Mac(string? mac) => (mac ?? "").Replace(":", "").Replace("-", "").ToUpperInvariant();

record LoginRequest(string? Username, string? Password);
record RefreshRequest(string? RefreshToken);
record RenameRequest(string DeviceId, string? Name);
record OutletRequest(string DeviceId, int Outlet);
record ConfigItem(int Number, string Name, string OutletMethod, int PowerOnDelay);
record ConfigRequest(string DeviceId, List<ConfigItem> Outlets);
record User(string Username, string Password);
record Location(string CustomerId, string CustomerName, string? Address, string? Timezone);

class OvrCData
{
    public List<User> Users { get; set; } = [];
    public List<Location> Locations { get; set; } = [];
    public List<OvrCDevice> Devices { get; set; } = [];
}

class OvrCDevice
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string? LanAddress { get; set; }
    public string? Model { get; set; }
    public string? Type { get; set; }
    public string? Brand { get; set; }
    public string? LocationId { get; set; }
    public bool Online { get; set; } = true;
    public int Voltage { get; set; }
    public List<Outlet> Outlets { get; set; } = [];
}

class Outlet
{
    public string Name { get; set; } = "";
    public string OutletMethod { get; set; } = "ENABLED";
    public string State { get; set; } = "ON";
    public int PowerOnDelay { get; set; } = 1;
    public int Power { get; set; }
    public int Current { get; set; }
}
