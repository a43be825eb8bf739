// Stand-in of the Barion API: the HTTP endpoints, the gateway page and the start-up (dotnet run or in-process).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Extensions;

namespace Barion;

public static class Program
{
    public static void Main(string[] args) => BarionStandIn.Build(args).Run();
}

public static class BarionStandIn
{
    public const string DefaultPosKey = "d2b0f4a6-7c51-4e0f-9a3b-5f1c2e8d4b70";
    public const string DefaultPayee = "payee@example.com";
    public const string DefaultUrl = "http://127.0.0.1:5001";

    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    static readonly HttpClient Callbacks = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Builds the stand-in with its routes. Settings: Barion:PosKey, Barion:Payee, Barion:Url (also the listen address when urls is not given).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var url = config["Barion:Url"]?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(config["urls"]))
            builder.WebHost.UseUrls(string.IsNullOrEmpty(url) ? DefaultUrl : url);
        var app = builder.Build();

        var posKey = config["Barion:PosKey"] ?? DefaultPosKey;
        var ledger = new BarionLedger((config["Barion:Payee"] ?? DefaultPayee).Trim());
        var posId = Guid.NewGuid().ToString("D");
        var answers = new Dictionary<string, string>();
        string Base(HttpRequest r) => string.IsNullOrEmpty(url) ? $"{r.Scheme}://{r.Host}{r.PathBase}" : url;
        string GatewayUrl(HttpRequest r, Payment p) => $"{Base(r)}/Pay?Id={p.Id}";

        bool KeyOk(string? key) => Guid.TryParse(key?.Trim(), out var a) && Guid.TryParse(posKey, out var b)
            ? a == b : string.Equals(key?.Trim(), posKey.Trim(), StringComparison.Ordinal);
        IResult Unauthorized() => Answer(401, Errors(new Err("AuthenticationFailed", "Authentication failed",
            "The POSKey is missing or does not belong to a POS of this gateway.")));

        // Reads the body, checks the key, answers a repeated Idempotency-Key with the stored answer, else runs the action.
        void Post<T>(string path, Func<T, HttpRequest, (int Status, object Body)> action) where T : KeyedRequest
            => app.MapPost(path, async (HttpRequest request) =>
            {
                T? body = null;
                string? invalid = null;
                try { body = await JsonSerializer.DeserializeAsync<T>(request.Body, Json); }
                catch (JsonException e) { invalid = e.Message; }
                var header = request.Headers["x-pos-key"].ToString();
                if (!KeyOk(string.IsNullOrWhiteSpace(header) ? body?.POSKey : header)) return Unauthorized();
                if (body == null) return Answer(400, Errors(new Err("InvalidRequest", "Invalid request", invalid ?? "The request has no body.")));
                var ik = request.Headers["Idempotency-Key"].ToString().Trim();
                var stored = path.ToLowerInvariant() + "\n" + ik;
                lock (ledger.Gate)
                {
                    if (ik.Length > 0 && answers.TryGetValue(stored, out var json))
                        return Results.Content(json, "application/json", Encoding.UTF8, 200);
                    var (status, answer) = action(body, request);
                    json = JsonSerializer.Serialize(answer, Json);
                    if (status == 200 && ik.Length > 0) answers[stored] = json;
                    return Results.Content(json, "application/json", Encoding.UTF8, status);
                }
            });

        Post<StartRequest>("/v2/Payment/Start", (r, http) =>
        {
            var (p, errors) = ledger.Start(r);
            if (p == null) return (400, Errors([.. errors]));
            return (200, new
            {
                PaymentId = p.Id, PaymentRequestId = r.PaymentRequestId, Status = p.Status, QRUrl = GatewayUrl(http, p),
                Transactions = Processed(p), GatewayUrl = GatewayUrl(http, p), RedirectUrl = r.RedirectUrl, CallbackUrl = r.CallbackUrl,
                IsSuccessful = true, Errors = Array.Empty<Err>()
            });
        });
        Post<FinishRequest>("/v2/Payment/FinishReservation", (r, _) => Finished(r, p => ledger.Finish(p, r.Transactions, "Reserved")));
        Post<FinishRequest>("/v2/Payment/Capture", (r, _) => Finished(r, p => ledger.Finish(p, r.Transactions, "Authorized")));
        Post<FinishRequest>("/v2/Payment/CancelAuthorization", (r, _) => Finished(r, ledger.CancelAuthorization));
        Post<RefundRequest>("/v2/Payment/Refund", (r, _) =>
        {
            var p = ledger.Find(r.PaymentId);
            var made = new List<Transaction>();
            var error = p == null ? BarionLedger.NotFound(r.PaymentId) : ledger.Refund(p, r.TransactionsToRefund, made);
            if (error != null) return (400, Errors(error));
            return (200, new
            {
                PaymentId = p!.Id,
                RefundedTransactions = made.Select(t => new
                {
                    TransactionId = t.Id, POSTransactionId = t.PosTransactionId, Total = t.Total, Comment = t.Comment, Status = t.Status
                }),
                Errors = Array.Empty<Err>()
            });
        });

        (int, object) Finished(KeyedRequest r, Func<Payment, Err?> action)
        {
            var p = ledger.Find(r.PaymentId);
            var error = p == null ? BarionLedger.NotFound(r.PaymentId) : action(p);
            if (error != null) return (400, Errors(error));
            return (200, new
            {
                IsSuccessful = true, PaymentId = p!.Id, PaymentRequestId = p.Request.PaymentRequestId, Status = p.Status,
                Transactions = Processed(p), Errors = Array.Empty<Err>()
            });
        }

        app.MapGet("/v2/Payment/GetPaymentState", (HttpRequest r) =>
        {
            var key = r.Query["POSKey"].ToString();
            if (!KeyOk(string.IsNullOrWhiteSpace(key) ? r.Headers["x-pos-key"].ToString() : key)) return Unauthorized();
            lock (ledger.Gate)
            {
                var p = ledger.Find(r.Query["PaymentId"]);
                return p == null ? Answer(400, Errors(BarionLedger.NotFound(r.Query["PaymentId"]))) : Answer(200, State(p));
            }
        });

        object State(Payment p)
        {
            object? Party(string? email, string? name) => email == null && name == null ? null : new { Name = name ?? email, Email = email };
            var payer = Party(p.Request.PayerHint, p.Request.CardHolderNameHint);
            var shop = Party(ledger.Payee, null);
            var paid = p.MaskedPan != null;
            return new
            {
                PaymentId = p.Id, PaymentRequestId = p.Request.PaymentRequestId, OrderNumber = p.Request.OrderNumber,
                POSId = posId, POSName = ledger.Payee, POSOwnerEmail = ledger.Payee, Status = p.Status, PaymentType = p.Type,
                FundingSource = paid ? "BankCard" : null,
                FundingInformation = paid ? new
                {
                    BankCard = new { MaskedPan = p.MaskedPan, BankCardType = p.CardType },
                    AuthorizationCode = p.Id[..6].ToUpperInvariant(), ProcessResult = "Successful"
                } : null,
                AllowedFundingSources = p.Request.FundingSources ?? ["All"], GuestCheckout = p.Request.GuestCheckOut,
                CreatedAt = Date(p.CreatedAt), ValidUntil = Date(p.ValidUntil), CompletedAt = Date(p.CompletedAt),
                ReservedUntil = Date(p.ReservedUntil), DelayedCaptureUntil = Date(p.DelayedCaptureUntil),
                Transactions = p.Transactions.Select(t => new
                {
                    TransactionId = t.Id, POSTransactionId = t.PosTransactionId, TransactionTime = Date(t.Time), Total = t.Total,
                    Currency = p.Currency, Payer = t.Type == "Refund" ? shop : paid ? payer : null, Payee = t.Type == "Refund" ? payer : shop,
                    Comment = t.Comment, Status = t.Status, TransactionType = t.Type, Items = t.Items, RelatedId = t.RelatedId,
                    POSId = posId, PaymentId = p.Id
                }),
                Total = p.Total, Currency = p.Currency, SuggestedLocale = p.Request.Locale,
                CallbackUrl = p.Request.CallbackUrl, RedirectUrl = p.Request.RedirectUrl, Errors = Array.Empty<Err>()
            };
        }

        // The gateway page: the shopper pays, cancels, or (once paid) refunds at Barion.
        app.MapGet("/Pay", (HttpRequest r) =>
        {
            lock (ledger.Gate)
            {
                var p = ledger.Find(r.Query["Id"]);
                return p == null ? Results.Content(Html("Payment not found", "<p>There is no such payment.</p>"), "text/html", Encoding.UTF8, 404) : Page(p, null, 200);
            }
        });
        app.MapPost("/Pay/Pay", (HttpRequest r) => Act(r, (p, form) =>
        {
            var card = new string(form["CardNumber"].ToString().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
            if (card.Length == 0) card = "4111111111111111";
            // Any 12-to-19-digit number is accepted as paid here, with no expiry date, security
            // code or issuer check, whereas a real gateway has the card authorized before the
            // payment succeeds.
            if (card.Length < 12 || card.Length > 19 || !card.All(char.IsAsciiDigit)) return "The card number must have 12 to 19 digits.";
            ledger.Pay(p, card);
            return null;
        }, toShop: true));
        app.MapPost("/Pay/Cancel", (HttpRequest r) => Act(r, (p, _) => { ledger.Cancel(p); return null; }, toShop: true));
        app.MapPost("/Pay/Refund", (HttpRequest r) => Act(r, (p, form) =>
        {
            var text = form["Amount"].ToString().Trim().Replace(',', '.');
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)) return $"'{text}' is not an amount.";
            var paid = string.IsNullOrWhiteSpace(form["TransactionId"]) ? p.Shop.FirstOrDefault(t => t.Status == "Succeeded")?.Id : form["TransactionId"].ToString();
            var comment = string.IsNullOrWhiteSpace(form["Comment"]) ? "Refunded at Barion" : form["Comment"].ToString();
            var error = ledger.Refund(p, [new RefundTransaction { TransactionId = paid, AmountToRefund = amount, Comment = comment }], []);
            return error?.Description;
        }, toShop: false));

        // Runs a page action on a Prepared (pay, cancel) or Succeeded (refund) payment, calls the CallbackUrl, then redirects.
        async Task<IResult> Act(HttpRequest r, Func<Payment, IFormCollection, string?> action, bool toShop)
        {
            var form = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
            var id = form.TryGetValue("Id", out var value) ? value.ToString() : r.Query["Id"].ToString();
            Payment? p;
            lock (ledger.Gate)
            {
                p = ledger.Find(id);
                if (p == null) return Results.Content(Html("Payment not found", "<p>There is no such payment.</p>"), "text/html", Encoding.UTF8, 404);
                if (p.Status != (toShop ? "Prepared" : "Succeeded")) return Results.Redirect($"/Pay?Id={p.Id}");
                var error = action(p, form);
                if (error != null) return Page(p, error, 400);
            }
            if (!string.IsNullOrWhiteSpace(p.Request.CallbackUrl))
            {
                try
                {
                    using var sent = await Callbacks.PostAsync(p.Request.CallbackUrl,
                        new FormUrlEncodedContent(new Dictionary<string, string> { ["paymentId"] = p.Id }));
                    app.Logger.LogInformation("Callback {Url} for payment {Id}: HTTP {Status}", p.Request.CallbackUrl, p.Id, (int)sent.StatusCode);
                }
                catch (Exception e)
                {
                    app.Logger.LogWarning("Callback {Url} for payment {Id} failed: {Message}", p.Request.CallbackUrl, p.Id, e.Message);
                }
            }
            return Results.Redirect(toShop ? ToShop(p) : $"/Pay?Id={p.Id}");
        }

        IResult Page(Payment p, string? error, int status)
        {
            static string E(object? value) => WebUtility.HtmlEncode(value?.ToString() ?? "");
            var s = new StringBuilder();
            s.Append($"<p>Payee: <b>{E(ledger.Payee)}</b><br>Total: <b id=\"total\">{E(BarionLedger.Money(p.Total, p.Currency))}</b><br>")
             .Append($"Payment type: <b>{E(p.Type)}</b><br>Status: <b id=\"status\">{E(p.Status)}</b></p>");
            if (error != null) s.Append($"<p id=\"error\" style=\"color:red\">{E(error)}</p>");
            s.Append("<table border=\"1\"><tr><th>Item</th><th>Quantity</th><th>Unit price</th><th>Total</th></tr>");
            foreach (var x in p.Shop.SelectMany(t => t.Items ?? []))
                s.Append($"<tr><td>{E(x.Name)}</td><td>{E(x.Quantity.ToString("0.##", CultureInfo.InvariantCulture))} {E(x.Unit)}</td>")
                 .Append($"<td>{E(BarionLedger.Money(x.UnitPrice, p.Currency))}</td><td>{E(BarionLedger.Money(x.ItemTotal, p.Currency))}</td></tr>");
            s.Append("</table>");
            var hidden = $"<input type=\"hidden\" name=\"Id\" value=\"{E(p.Id)}\">";
            if (p.Status == "Prepared")
            {
                s.Append($"<form method=\"post\" action=\"/Pay/Pay\">{hidden}<label>Card number <input name=\"CardNumber\" value=\"4111 1111 1111 1111\"></label> ")
                 .Append("<button type=\"submit\">Pay</button></form>")
                 .Append($"<form method=\"post\" action=\"/Pay/Cancel\">{hidden}<button type=\"submit\">Cancel</button></form>");
            }
            else
            {
                if (p.MaskedPan != null) s.Append($"<p>Paid by {E(p.CardType)} card {E(p.MaskedPan)}</p>");
                var refunds = p.Transactions.Where(t => t.Type == "Refund").ToList();
                foreach (var t in refunds) s.Append($"<p>Refunded: {E(BarionLedger.Money(t.Total, p.Currency))} ({E(t.Comment)})</p>");
                if (p.Status == "Succeeded")
                {
                    var left = p.Shop.Sum(t => t.Total - p.Refunded(t));
                    s.Append($"<form method=\"post\" action=\"/Pay/Refund\">{hidden}<label>Amount to refund <input name=\"Amount\" value=\"")
                     .Append($"{E(left.ToString(CultureInfo.InvariantCulture))}\"></label> <button type=\"submit\">Refund</button></form>");
                }
                s.Append($"<p><a href=\"{E(ToShop(p))}\">Back to the shop</a></p>");
            }
            return Results.Content(Html("Barion payment", s.ToString()), "text/html", Encoding.UTF8, status);
        }

        app.MapFallback("{**path}", (HttpRequest r) => Answer(404,
            new { Message = $"No HTTP resource was found that matches the request URI '{r.GetDisplayUrl()}'." }));
        return app;
    }

    static IResult Answer(int status, object body) => Results.Json(body, Json, statusCode: status);

    static object Errors(params Err[] errors) => new { Errors = errors };

    static object[] Processed(Payment p) => [.. p.Shop.Select(t => new
    {
        POSTransactionId = t.PosTransactionId, TransactionId = t.Id, Status = t.Status, Currency = p.Currency, TransactionTime = Date(t.Time)
    })];

    static string? Date(DateTimeOffset? value) => value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    static string ToShop(Payment p)
    {
        var url = p.Request.RedirectUrl!.Trim();
        var hash = url.IndexOf('#');
        var (main, fragment) = hash < 0 ? (url, "") : (url[..hash], url[hash..]);
        return main + (main.Contains('?') ? (main.EndsWith('?') || main.EndsWith('&') ? "" : "&") : "?") + "paymentId=" + p.Id + fragment;
    }

    static string Html(string title, string body)
        => $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>";
}
