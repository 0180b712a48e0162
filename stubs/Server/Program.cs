// Stand-in for the app's web service (not to be had): the calls the app makes under
// /TAX7Services/api/, with their Basic check, on state kept in memory and loaded from the data
// folder named on the command line (users.json, vehicles.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Serves the /TAX7Services/api routes from memory. Users and vehicles are read once from the first
// argument that names an existing folder and does not start with "--", and the other arguments go
// to the ASP.NET Core builder. Every route but Login checks Basic credentials of the form
// name:password:ID and runs under one lock. Vehicle lookups there are limited to the caller's own
// vehicles. Status changes, media, messages and signatures are kept only in memory and are lost
// when the process ends.
var folder = args.FirstOrDefault(a => !a.StartsWith("--") && Directory.Exists(a)) ?? throw new ArgumentException("usage: Server DATAFOLDER --urls http://127.0.0.1:PORT");
var users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(Path.Combine(folder, "users.json")));
var vehicles = JArray.Parse(File.ReadAllText(Path.Combine(folder, "vehicles.json"))).Cast<JObject>().ToList();
var media = new Dictionary<string, List<JObject>>();
var messages = new Dictionary<string, string>();
var signatures = new Dictionary<string, byte[]>();
var gate = new object();

var builder = WebApplication.CreateBuilder(args.Where(a => a != folder).ToArray());
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var api = app.MapGroup("/TAX7Services/api");

User Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ")) return null;
    var parts = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':');
    return users.FirstOrDefault(u => parts.Length == 3 && u.Username == parts[0] && u.Password == parts[1] && u.ID == parts[2]);
}

// Runs the handler for a known caller under the state lock, else answers 401.
IResult Authorized(HttpRequest request, Func<User, IResult> handler)
{
    var user = Caller(request);
    if (user == null) return Results.Unauthorized();
    lock (gate) return handler(user);
}

JObject Find(User user, string orderNr) => vehicles.FirstOrDefault(v => (string)v["User"] == user.Username && (string)v["OrderNr"] == orderNr);

IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value), "application/json");

// What the app sees of a vehicle: everything but the server-only keys.
JObject Public(JObject vehicle)
{
    var copy = (JObject)vehicle.DeepClone();
    copy.Remove("IdVehicle");
    copy.Remove("IdAddress");
    copy.Remove("User");
    return copy;
}

async Task<string> Body(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    return await reader.ReadToEndAsync();
}

api.MapPost("/Login", async (HttpRequest request) =>
{
    var login = JObject.Parse(await Body(request));
    var qrCode = (string)login["QRCode"] ?? "";
    lock (gate)
    {
        if (qrCode.Length > 0)
        {
            var keys = qrCode.Replace("##", "#").Split('#');
            var vehicle = keys.Length != 3 ? null : vehicles.FirstOrDefault(v => (string)v["OrderNr"] == keys[0]
                && decimal.TryParse(keys[1], out var id) && (decimal)v["IdVehicle"] == id
                && decimal.TryParse(keys[2], out var address) && (decimal)v["IdAddress"] == address);
            if (vehicle == null)
                return Json(new { LoginAllowed = false, Message = "Der QR-Code ist ungültig.", MessageTitle = "Login fehlgeschlagen", User = (User)null });
            return Json(new { LoginAllowed = true, Message = "", MessageTitle = "", User = users.First(u => u.Username == (string)vehicle["User"]) });
        }
        var user = users.FirstOrDefault(u => string.Equals(u.Username, (string)login["Username"], StringComparison.OrdinalIgnoreCase));
        if (user == null || user.Password != (string)login["Password"])
            return Json(new { LoginAllowed = false, Message = "Benutzername oder Passwort ist falsch.", MessageTitle = "Login fehlgeschlagen", User = (User)null });
        if (user.Blocked)
            return Json(new { LoginAllowed = false, Message = "Ihr Zugang ist gesperrt. Bitte wenden Sie sich an den Support.", MessageTitle = "Zugang gesperrt", User = user });
        return Json(new { LoginAllowed = true, Message = "", MessageTitle = "", User = user });
    }
});

api.MapGet("/Vehicle/quick/1", (HttpRequest request) => Authorized(request, user =>
    Json(vehicles.Where(v => (string)v["User"] == user.Username).Select(Public))));

api.MapGet("/Vehicle/{orderNr}", (HttpRequest request, string orderNr) => Authorized(request, user =>
    Find(user, orderNr) is JObject vehicle ? Json(Public(vehicle)) : Results.NotFound()));

api.MapGet("/Vehicle/{orderNr}/{idVehicle}/{idAddress}", (HttpRequest request, string orderNr, decimal idVehicle, decimal idAddress) => Authorized(request, user =>
    Find(user, orderNr) is JObject vehicle && (decimal)vehicle["IdVehicle"] == idVehicle && (decimal)vehicle["IdAddress"] == idAddress
        ? Json(Public(vehicle)) : Results.NotFound()));

api.MapGet("/Reklamation/{orderNr}/Status", (HttpRequest request, string orderNr) => Authorized(request, user =>
    Find(user, orderNr) is JObject vehicle ? Json((int)vehicle["ReklamationStatus"]) : Results.NotFound()));

api.MapPost("/Reklamation/{orderNr}", (HttpRequest request, string orderNr) => Authorized(request, user =>
{
    if (!(Find(user, orderNr) is JObject vehicle)) return Results.NotFound();
    Console.WriteLine($"call request: {orderNr} by {user.Username}");
    if ((int)vehicle["ReklamationStatus"] < 10) vehicle["ReklamationStatus"] = 10;
    return Results.Ok();
}));

api.MapPut("/Reklamation/{orderNr}/Status/{status}", (HttpRequest request, string orderNr, int status) => Authorized(request, user =>
{
    if (!(Find(user, orderNr) is JObject vehicle)) return Results.NotFound();
    vehicle["ReklamationStatus"] = status;
    return Results.Ok();
}));

api.MapGet("/Reklamation/{orderNr}/Data", (HttpRequest request, string orderNr) => Authorized(request, user =>
    Find(user, orderNr) == null ? Results.NotFound() : Json(media.GetValueOrDefault(orderNr) ?? new List<JObject>())));

api.MapPost("/Reklamation/{orderNr}/Data", async (HttpRequest request, string orderNr) =>
{
    var data = JObject.Parse(await Body(request));
    return Authorized(request, user =>
    {
        if (!(Find(user, orderNr) is JObject vehicle)) return Results.NotFound();
        messages[orderNr] = Encoding.UTF8.GetString(Convert.FromBase64String((string)data["Message"] ?? ""));
        if (!media.ContainsKey(orderNr)) media[orderNr] = new List<JObject>();
        media[orderNr].AddRange(((JArray)data["Data"] ?? new JArray()).Cast<JObject>());
        Console.WriteLine($"complaint data: {orderNr}, {media[orderNr].Count} items, message: {messages[orderNr]}");
        return Results.Ok();
    });
});

api.MapPost("/Signature/{orderNr}", async (HttpRequest request, string orderNr) =>
{
    using var signature = new MemoryStream();
    await request.Body.CopyToAsync(signature);
    return Authorized(request, user =>
    {
        if (!(Find(user, orderNr) is JObject vehicle) || signature.Length == 0) return Results.NotFound();
        signatures[orderNr] = signature.ToArray();
        Console.WriteLine($"signature: {orderNr}, {signature.Length} bytes");
        vehicle["ProtocolConfirmed"] = 1;
        return Results.Ok();
    });
});

app.Run();

class User
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string ID { get; set; }
    public bool Blocked { get; set; }
}
