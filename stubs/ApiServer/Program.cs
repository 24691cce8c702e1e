// Stand-in for the payment REST service that the SDK's CylaRioApiManager posts to; it is not the
// real service. One account comes from appsettings.json beside this file (section "Account"; the
// command line overrides it, e.g. --Account:Password=other). Tokens, signatures and payments are
// kept in memory while it runs. Start it with:
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
//
// Card data form shared with the simulated reader (stubs/InTheHand.Net/SimulatedPinPad.cs): the
// hex text of ASCII "<type>;<pan>;<cvm>" (type chip or stripe, cvm pin or sign), ended by a 00 or
// 1A byte or by the end of the data. The SDK sends chip data and a stripe track alike in
// device_ice_data1. A stripe card, or a chip card whose cvm is sign, needs a signature.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
var app = builder.Build();
var service = new PaymentService(app.Configuration.GetSection("Account"));

app.MapPost("/{path}", async (string path, HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    lock (service)
    {
        return Results.Json(service.Handle(path, request.Headers.Authorization.ToString(), body.ToArray()));
    }
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Payment service stand-in listening on " + string.Join(", ", app.Urls)));
app.Run();

record Card(bool Chip, string Pan, bool NeedsSign);

class StoredPayment
{
    public string Id, Pan, ApprovalNumber, Rrn, SignId, Description, Terminal;
    public decimal Amount;
    public DateTime Time;
    public bool Chip, Reversed;
    public JsonNode PaymentInfo;
}

/// <summary>
/// Answers each path with a JSON object carrying "code" (0 on success) and, on failure, "message".
/// </summary>
class PaymentService(IConfigurationSection account)
{
    readonly HashSet<string> tokens = new();
    readonly Dictionary<string, byte[]> signatures = new();
    readonly Dictionary<string, StoredPayment> payments = new();

    public JsonObject Handle(string path, string authorization, byte[] body)
    {
        if (path != "login" && !(authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7))))
        {
            return Error(401, "Not logged in");
        }
        if (path == "sign")
        {
            string id = Guid.NewGuid().ToString("N");
            signatures[id] = body;
            return Ok(new JsonObject { ["id"] = id });
        }
        JsonObject request;
        try
        {
            request = JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            request = null;
        }
        if (request == null)
        {
            return Error(400, "The request is not a JSON object");
        }
        switch (path)
        {
            case "login": return Login(request);
            case "checkcvm": return CheckCvm(request);
            case "purchase": return Purchase(request);
            case "payments": return Payments(request);
            case "reversal": return Reversal(request);
            case "getSlipCheque": return SlipCheque(request);
            case "add_receipt": return Find(request) != null ? Ok(new JsonObject()) : Error(404, "Unknown payment");
            default: return Error(404, "Unknown path " + path);
        }
    }

    JsonObject Login(JsonObject request)
    {
        // A login with credentials is checked by them; one without (LoginWithToken) by its token.
        string login = (string)request["login"];
        string applicationToken = (string)request["application_token"];
        bool accepted = login != null
            ? login == account["Login"] && (string)request["password"] == account["Password"]
            : applicationToken != null && tokens.Contains(applicationToken);
        if (!accepted)
        {
            return Error(1, "Wrong login or password");
        }
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        tokens.Add(token);
        return Ok(new JsonObject
        {
            ["access_token"] = token,
            ["client_name"] = account["ClientName"],
            ["user_name"] = account["UserName"],
            ["limits"] = new JsonObject
            {
                ["min_transaction_amount"] = Limit("MinTransactionAmount"),
                ["max_transaction_amount"] = Limit("MaxTransactionAmount"),
                ["max_transactions_count"] = (long)Limit("MaxTransactionsCount"),
                ["max_sum_per_day"] = Limit("MaxSumPerDay"),
                ["sum_fact"] = PaidToday().Sum(payment => payment.Amount)
            }
        });
    }

    JsonObject CheckCvm(JsonObject request)
    {
        Card card = ReadCard((string)request["device_ice_data1"]);
        if (card == null)
        {
            return Error(2, "The card data cannot be read");
        }
        return Ok(new JsonObject { ["sign_required"] = card.NeedsSign });
    }

    JsonObject Purchase(JsonObject request)
    {
        Card card = ReadCard((string)request["device_ice_data1"]);
        decimal amount = request["payment_amount"]?.GetValue<decimal>() ?? 0;
        string signId = (string)request["customer_sign"];
        if (card == null)
        {
            return Error(2, "The card data cannot be read");
        }
        if (amount < Limit("MinTransactionAmount") || amount > Limit("MaxTransactionAmount"))
        {
            return Error(3, "The amount is out of the limits");
        }
        var today = PaidToday().ToList();
        if (today.Count >= Limit("MaxTransactionsCount") || today.Sum(payment => payment.Amount) + amount > Limit("MaxSumPerDay"))
        {
            return Error(4, "The day's limit is reached");
        }
        if (card.NeedsSign && (string.IsNullOrEmpty(signId) || !signatures.ContainsKey(signId)))
        {
            return Error(5, "The card needs the customer's signature");
        }
        var payment = new StoredPayment
        {
            Id = Guid.NewGuid().ToString("N"),
            Amount = amount,
            Time = DateTime.Now,
            Pan = card.Pan.Substring(0, 6) + new string('*', card.Pan.Length - 10) + card.Pan.Substring(card.Pan.Length - 4),
            Chip = card.Chip,
            ApprovalNumber = Digits(6),
            Rrn = Digits(12),
            PaymentInfo = request["payment_info"]?.DeepClone(),
            SignId = card.NeedsSign ? signId : null,
            Description = (string)request["payment_description"],
            Terminal = (string)request["device_serial"]
        };
        payments[payment.Id] = payment;
        return Ok(new JsonObject { ["trans_id"] = payment.Id, ["amount"] = amount, ["pan"] = payment.Pan, ["response_code"] = 0 });
    }

    JsonObject Payments(JsonObject request)
    {
        DateTime from = request["date_from"].GetValue<DateTime>().ToUniversalTime();
        DateTime to = request["date_to"].GetValue<DateTime>().ToUniversalTime();
        var list = new JsonArray();
        foreach (var payment in payments.Values.Where(payment => payment.Time.ToUniversalTime() >= from && payment.Time.ToUniversalTime() <= to))
        {
            list.Add(new JsonObject
            {
                ["_id"] = payment.Id,
                ["amount"] = payment.Amount,
                ["date"] = payment.Time,
                ["approval_number"] = payment.ApprovalNumber,
                ["reversaled"] = payment.Reversed,
                ["pan"] = payment.Pan,
                ["payment_info"] = payment.PaymentInfo?.ToJsonString(),
                ["can_reversal"] = !payment.Reversed
            });
        }
        return Ok(new JsonObject { ["transactions"] = list });
    }

    JsonObject Reversal(JsonObject request)
    {
        StoredPayment payment = Find(request);
        if (payment == null || payment.Reversed)
        {
            return Error(6, "Unknown or already reversed payment");
        }
        payment.Reversed = true;
        return Ok(new JsonObject { ["trans_id"] = payment.Id });
    }

    JsonObject SlipCheque(JsonObject request)
    {
        StoredPayment payment = Find(request);
        if (payment == null)
        {
            return Error(404, "Unknown payment");
        }
        return Ok(new JsonObject
        {
            ["cheque"] = new JsonObject
            {
                ["actionName"] = "Purchase",
                ["clientName"] = account["ClientName"],
                ["address"] = account["Address"],
                ["operatorName"] = account["UserName"],
                ["date"] = payment.Time.ToString("dd.MM.yyyy HH:mm:ss"),
                ["terminal"] = payment.Terminal,
                ["id"] = payment.Id,
                ["card"] = payment.Pan,
                // The SDK's CardType: Magnet 0, Chip 1; AuthType: Sign 0, OfflinePin 1.
                ["cardType"] = payment.Chip ? 1 : 0,
                ["amount"] = payment.Amount,
                ["commission"] = 0,
                ["description"] = payment.Description,
                ["approvalNumber"] = payment.ApprovalNumber,
                ["rrn"] = payment.Rrn,
                ["authType"] = payment.SignId != null ? 0 : 1
            }
        });
    }

    StoredPayment Find(JsonObject request)
    {
        return payments.GetValueOrDefault((string)request["trans_id"] ?? "");
    }

    IEnumerable<StoredPayment> PaidToday()
    {
        return payments.Values.Where(payment => !payment.Reversed && payment.Time.Date == DateTime.Today);
    }

    decimal Limit(string name)
    {
        return account.GetValue<decimal>(name);
    }

    static Card ReadCard(string hex)
    {
        try
        {
            string[] fields = Encoding.ASCII.GetString(Convert.FromHexString(hex ?? "")).Split('\0', '\x1A')[0].Split(';');
            if (fields.Length == 3 && (fields[0] == "chip" || fields[0] == "stripe") && fields[1].Length >= 12 && fields[1].All(char.IsAsciiDigit))
            {
                return new Card(fields[0] == "chip", fields[1], fields[0] == "stripe" || fields[2] == "sign");
            }
        }
        catch (FormatException)
        {
        }
        return null;
    }

    static string Digits(int count)
    {
        return string.Concat(Enumerable.Range(0, count).Select(_ => Random.Shared.Next(10)));
    }

    static JsonObject Ok(JsonObject reply)
    {
        reply["code"] = 0;
        return reply;
    }

    static JsonObject Error(int code, string message)
    {
        return new JsonObject { ["code"] = code, ["message"] = message };
    }
}
