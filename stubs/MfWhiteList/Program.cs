// Local stand-in for the Ministry of Finance VAT register ("Wykaz podatników VAT", wl-api.mf.gov.pl),
// which cannot be reached here. It answers the two searches QuadeRa makes, in the register's response shape,
// from the made-up companies in companies.json.
using System.Globalization;
using System.Text.Json.Nodes;

// Serves GET searches by NIP and by REGON: each checks the number's form and a yyyy-MM-dd date,
// then returns the first subject in companies.json whose field equals it, or a null subject.
var subjects = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "companies.json")))!["subjects"]!.AsArray();
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapGet("/api/search/nip/{nip}", (string nip, string? date) =>
    nip.Length != 10 || !nip.All(char.IsAsciiDigit) ? Error("WL-113", "Pole 'NIP' ma nieprawidłową długość lub zawiera niedozwolone znaki. Wymagane 10 cyfr.")
    : !NipChecksumOk(nip) ? Error("WL-115", "Nieprawidłowy NIP.")
    : Search(date, "nip", nip));

app.MapGet("/api/search/regon/{regon}", (string regon, string? date) =>
    regon.Length is not (9 or 14) || !regon.All(char.IsAsciiDigit) ? Error("WL-105", "Pole 'REGON' ma nieprawidłową długość. Wymagane 9 lub 14 cyfr.")
    : Search(date, "regon", regon));

app.Run();

IResult Search(string? date, string field, string value)
{
    if (string.IsNullOrWhiteSpace(date)) return Error("WL-101", "Pole 'data' nie może być puste.");
    if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return Error("WL-102", "Pole 'data' ma nieprawidłowy format.");
    var subject = subjects.FirstOrDefault(x => (string?)x![field] == value)?.DeepClone();
    return Results.Json(new JsonObject
    {
        ["result"] = new JsonObject
        {
            ["subject"] = subject,
            ["requestId"] = Guid.NewGuid().ToString("N")[..10],
            ["requestDateTime"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)
        }
    });
}

static IResult Error(string code, string message) => Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: 400);

static bool NipChecksumOk(string nip)
{
    int[] weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
    var sum = weights.Select((w, i) => w * (nip[i] - '0')).Sum() % 11;
    return sum != 10 && sum == nip[9] - '0';
}
