// Stand-in of the Barion API: the payments it keeps in memory, the requests it reads and the rules it applies.
using System.Globalization;

namespace Barion;

public record Err(string ErrorCode, string Title, string Description);

public class KeyedRequest
{
    public string? POSKey { get; set; }
    public string? PaymentId { get; set; }
}

public class StartRequest : KeyedRequest
{
    public string? PaymentType { get; set; }
    public string? ReservationPeriod { get; set; }
    public string? DelayedCapturePeriod { get; set; }
    public string? PaymentWindow { get; set; }
    public bool GuestCheckOut { get; set; }
    public List<string>? FundingSources { get; set; }
    public string? PaymentRequestId { get; set; }
    public string? PayerHint { get; set; }
    public string? CardHolderNameHint { get; set; }
    public string? RedirectUrl { get; set; }
    public string? CallbackUrl { get; set; }
    public string? OrderNumber { get; set; }
    public string? Locale { get; set; }
    public string? Currency { get; set; }
    public List<StartTransaction>? Transactions { get; set; }
}

public class StartTransaction
{
    public string? POSTransactionId { get; set; }
    public string? Payee { get; set; }
    public decimal Total { get; set; }
    public string? Comment { get; set; }
    public List<StartItem>? Items { get; set; }
}

public class StartItem
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal ItemTotal { get; set; }
    public string? SKU { get; set; }
}

public class FinishRequest : KeyedRequest
{
    public List<FinishTransaction>? Transactions { get; set; }
}

public class FinishTransaction
{
    public string? TransactionId { get; set; }
    public decimal Total { get; set; }
    public string? Comment { get; set; }
}

public class RefundRequest : KeyedRequest
{
    public List<RefundTransaction>? TransactionsToRefund { get; set; }
}

public class RefundTransaction
{
    public string? TransactionId { get; set; }
    public string? POSTransactionId { get; set; }
    public decimal AmountToRefund { get; set; }
    public string? Comment { get; set; }
}

public class Payment
{
    public string Id { get; } = Guid.NewGuid().ToString("D");
    public required StartRequest Request { get; init; }
    public required string Type { get; init; }
    public required string Currency { get; init; }
    public string Status { get; set; } = "Prepared";
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ValidUntil { get; init; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? ReservedUntil { get; set; }
    public DateTimeOffset? DelayedCaptureUntil { get; set; }
    public TimeSpan? Hold { get; init; }
    public string? MaskedPan { get; set; }
    public string? CardType { get; set; }
    public List<Transaction> Transactions { get; } = [];
    public IEnumerable<Transaction> Shop => Transactions.Where(t => t.Type != "Refund");
    public decimal Total => Shop.Sum(t => t.Total);
    public decimal Refunded(Transaction paid) => Transactions.Where(t => t.RelatedId == paid.Id).Sum(t => t.Total);
}

public class Transaction
{
    public string Id { get; } = Guid.NewGuid().ToString("D");
    public required string PosTransactionId { get; init; }
    public string Type { get; init; } = "CardPayment";
    public string Status { get; set; } = "Prepared";
    public decimal Total { get; set; }
    public string? Comment { get; set; }
    public string? RelatedId { get; init; }
    public DateTimeOffset Time { get; set; } = DateTimeOffset.UtcNow;
    public List<StartItem>? Items { get; init; }
}

/// <summary>The payments and the gateway's rules; callers hold <see cref="Gate"/> around every use.</summary>
public class BarionLedger(string payee)
{
    public static readonly string[] Types = ["Immediate", "Reservation", "DelayedCapture"];
    static readonly string[] Currencies = ["EUR", "HUF", "USD", "GBP", "CHF", "CZK"];
    static readonly string[] Locales = ["hu-HU", "hr-HR", "de-DE", "cs-CZ", "it-IT", "ro-RO", "sk-SK", "sl-SI", "en-US", "en-GB", "es-ES", "pl-PL", "fr-FR", "no-NO"];
    static readonly string[] Sources = ["All", "Balance", "BankCard", "BankTransfer", "GooglePay", "ApplePay", "Wallet", "BarionWallet", "IbanTransfer", "Holding"];
    static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Payments live only in this in-memory dictionary and are lost when the process stops, while
    /// Barion keeps them on its servers.
    /// </summary>
    readonly Dictionary<Guid, Payment> _payments = [];
    public object Gate { get; } = new();
    public string Payee => payee;

    public static int Decimals(string? currency) => NoCase.Equals(currency, "HUF") ? 0 : 2;

    public static string Money(decimal value, string currency)
        => decimal.Round(value, Decimals(currency)).ToString("F" + Decimals(currency), CultureInfo.InvariantCulture) + " " + currency;

    static bool Exact(decimal value, string? currency) => decimal.Round(value, Decimals(currency)) == value;

    static bool IsUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    static TimeSpan? Period(string? value)
        => TimeSpan.TryParse(value?.Trim(), CultureInfo.InvariantCulture, out var span) && span > TimeSpan.Zero ? span : null;

    static Err Invalid(string code, string description) => new(code, "Invalid request", description);

    public static Err NotFound(string? paymentId) => new("PaymentNotFound", "Payment not found", $"There is no payment with PaymentId '{paymentId}'.");

    public Payment? Find(string? paymentId)
    {
        if (!Guid.TryParse(paymentId?.Trim(), out var id) || !_payments.TryGetValue(id, out var payment)) return null;
        if (payment.Status == "Prepared" && DateTimeOffset.UtcNow > payment.ValidUntil)
        {
            payment.Status = "Expired";
            foreach (var t in payment.Shop) t.Status = "Expired";
        }
        return payment;
    }

    public (Payment? Payment, List<Err> Errors) Start(StartRequest r)
    {
        var errors = new List<Err>();
        void Check(bool ok, string code, string description) { if (!ok) errors.Add(Invalid(code, description)); }

        var type = Types.FirstOrDefault(t => NoCase.Equals(t, r.PaymentType?.Trim()));
        var currency = Currencies.FirstOrDefault(c => NoCase.Equals(c, r.Currency?.Trim()));
        var window = r.PaymentWindow == null ? TimeSpan.FromMinutes(30) : Period(r.PaymentWindow);
        var hold = type == "Reservation" ? Period(r.ReservationPeriod) : type == "DelayedCapture" ? Period(r.DelayedCapturePeriod) : null;
        Check(type != null, "InvalidPaymentType", $"PaymentType must be one of {string.Join(", ", Types)}.");
        Check(type != "Reservation" || hold != null, "InvalidReservationPeriod", "A Reservation payment needs a positive ReservationPeriod (d:hh:mm:ss).");
        Check(type != "DelayedCapture" || hold != null, "InvalidDelayedCapturePeriod", "A DelayedCapture payment needs a positive DelayedCapturePeriod (d:hh:mm:ss).");
        Check(window != null, "InvalidPaymentWindow", "PaymentWindow must be a positive time span (d:hh:mm:ss).");
        Check(!string.IsNullOrWhiteSpace(r.PaymentRequestId), "MissingPaymentRequestId", "PaymentRequestId is required.");
        Check(IsUrl(r.RedirectUrl), "InvalidRedirectUrl", "RedirectUrl must be an absolute http(s) URL.");
        Check(string.IsNullOrWhiteSpace(r.CallbackUrl) || IsUrl(r.CallbackUrl), "InvalidCallbackUrl", "CallbackUrl must be an absolute http(s) URL.");
        Check(currency != null, "InvalidCurrency", $"Currency must be one of {string.Join(", ", Currencies)}.");
        Check(Locales.Contains(r.Locale?.Trim(), NoCase), "InvalidLocale", $"Locale must be one of {string.Join(", ", Locales)}.");
        Check(r.FundingSources == null || r.FundingSources.All(s => Sources.Contains(s?.Trim(), NoCase)), "InvalidFundingSource",
            $"FundingSources may hold only {string.Join(", ", Sources)}.");
        var transactions = r.Transactions ?? [];
        Check(transactions.Count > 0, "NoTransactions", "At least one transaction is required.");
        Check(transactions.Select(t => t.POSTransactionId?.Trim()).Distinct().Count() == transactions.Count, "DuplicatePOSTransactionId",
            "Each transaction needs its own POSTransactionId.");
        for (var i = 0; i < transactions.Count; i++)
        {
            var t = transactions[i];
            var items = t.Items ?? [];
            var at = $"Transactions[{i}]";
            Check(!string.IsNullOrWhiteSpace(t.POSTransactionId), "MissingPOSTransactionId", $"{at}.POSTransactionId is required.");
            Check(NoCase.Equals(t.Payee?.Trim(), payee), "InvalidPayee", $"{at}.Payee '{t.Payee}' is not the wallet of this POS.");
            Check(t.Total > 0 && Exact(t.Total, currency), "InvalidTotal", $"{at}.Total must be more than 0 with at most {Decimals(currency)} decimals.");
            Check(items.Count > 0, "NoItems", $"{at} needs at least one item.");
            Check(items.All(x => !string.IsNullOrWhiteSpace(x.Name) && x.Quantity > 0 && Exact(x.ItemTotal, currency)), "InvalidItem",
                $"{at}: each item needs a Name, a Quantity above 0 and an ItemTotal with at most {Decimals(currency)} decimals.");
            Check(items.Sum(x => x.ItemTotal) == t.Total, "ItemTotalMismatch",
                $"{at}: the items' ItemTotal sum {items.Sum(x => x.ItemTotal)} is not the Total {t.Total}.");
        }
        if (errors.Count > 0) return (null, errors);

        var payment = new Payment
        {
            Request = r,
            Type = type!,
            Currency = currency!,
            Hold = hold,
            ValidUntil = DateTimeOffset.UtcNow + window!.Value
        };
        foreach (var t in transactions)
            payment.Transactions.Add(new Transaction { PosTransactionId = t.POSTransactionId!.Trim(), Total = t.Total, Comment = t.Comment, Items = t.Items });
        _payments[Guid.Parse(payment.Id)] = payment;
        return (payment, errors);
    }

    public void Pay(Payment p, string cardNumber)
    {
        var status = p.Type == "Reservation" ? "Reserved" : p.Type == "DelayedCapture" ? "Authorized" : "Succeeded";
        var now = DateTimeOffset.UtcNow;
        p.Status = status;
        p.CompletedAt = now;
        p.MaskedPan = new string('*', cardNumber.Length - 4) + cardNumber[^4..];
        p.CardType = cardNumber[0] switch { '4' => "Visa", '5' or '2' => "MasterCard", '3' => "AmericanExpress", _ => "Unknown" };
        if (p.Type == "Reservation") p.ReservedUntil = now + p.Hold;
        if (p.Type == "DelayedCapture") p.DelayedCaptureUntil = now + p.Hold;
        foreach (var t in p.Shop) { t.Status = status; t.Time = now; }
    }

    public void Cancel(Payment p)
    {
        p.Status = "Canceled";
        foreach (var t in p.Shop) { t.Status = "Canceled"; t.Time = DateTimeOffset.UtcNow; }
    }

    /// <summary>FinishReservation (from Reserved) and Capture (from Authorized): the listed totals are taken, the rest released.</summary>
    public Err? Finish(Payment p, List<FinishTransaction>? list, string from)
    {
        if (p.Status != from)
            return new("InvalidPaymentStatus", "Invalid payment status", $"Payment {p.Id} is {p.Status}, not {from}.");
        if (list == null || list.Count == 0)
            return Invalid("NoTransactions", "At least one transaction is required.");
        var plan = new Dictionary<Transaction, FinishTransaction>();
        foreach (var f in list)
        {
            var t = p.Shop.FirstOrDefault(t => Same(f.TransactionId, t.Id));
            if (t == null || plan.ContainsKey(t))
                return Invalid("InvalidTransaction", $"Transaction '{f.TransactionId}' is not a transaction of payment {p.Id}, or is listed twice.");
            if (f.Total < 0 || f.Total > t.Total || !Exact(f.Total, p.Currency))
                return Invalid("InvalidAmount", $"Total {f.Total} of transaction {t.Id} must be between 0 and {Money(t.Total, p.Currency)}, with at most {Decimals(p.Currency)} decimals.");
            plan[t] = f;
        }
        foreach (var t in p.Shop)
        {
            var f = plan.GetValueOrDefault(t);
            t.Total = f?.Total ?? 0;
            t.Status = t.Total > 0 ? "Succeeded" : "Canceled";
            t.Comment = string.IsNullOrWhiteSpace(f?.Comment) ? t.Comment : f.Comment;
            t.Time = DateTimeOffset.UtcNow;
        }
        p.Status = p.Total > 0 ? "Succeeded" : "Canceled";
        return null;
    }

    public Err? CancelAuthorization(Payment p)
    {
        if (p.Status != "Authorized")
            return new("InvalidPaymentStatus", "Invalid payment status", $"Payment {p.Id} is {p.Status}, not Authorized.");
        Cancel(p);
        return null;
    }

    public Err? Refund(Payment p, List<RefundTransaction>? list, List<Transaction> made)
    {
        if (p.Status != "Succeeded")
            return new("InvalidPaymentStatus", "Invalid payment status", $"Payment {p.Id} is {p.Status}; only a Succeeded payment can be refunded.");
        if (list == null || list.Count == 0)
            return Invalid("NoTransactions", "At least one transaction to refund is required.");
        var plan = new List<(Transaction Paid, RefundTransaction Refund)>();
        foreach (var x in list)
        {
            var t = p.Shop.FirstOrDefault(t => t.Status == "Succeeded" && Same(x.TransactionId, t.Id));
            if (t == null || (!string.IsNullOrWhiteSpace(x.POSTransactionId) && x.POSTransactionId.Trim() != t.PosTransactionId))
                return Invalid("InvalidTransaction", $"Transaction '{x.TransactionId}' is not a paid transaction of payment {p.Id}.");
            var left = t.Total - p.Refunded(t) - plan.Where(e => e.Paid == t).Sum(e => e.Refund.AmountToRefund);
            if (x.AmountToRefund <= 0 || x.AmountToRefund > left || !Exact(x.AmountToRefund, p.Currency))
                return Invalid("InvalidAmount", $"AmountToRefund {x.AmountToRefund} must be more than 0 and at most {Money(left, p.Currency)}, with at most {Decimals(p.Currency)} decimals.");
            plan.Add((t, x));
        }
        foreach (var (paid, x) in plan)
        {
            var refund = new Transaction
            {
                PosTransactionId = paid.PosTransactionId, Type = "Refund", Status = "Succeeded",
                Total = x.AmountToRefund, Comment = x.Comment, RelatedId = paid.Id
            };
            p.Transactions.Add(refund);
            made.Add(refund);
        }
        return null;
    }

    static bool Same(string? a, string b) => Guid.TryParse(a?.Trim(), out var x) && x == Guid.Parse(b);
}
