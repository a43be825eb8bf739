/*
 * Holds a priced cart for a Barion payment: the order GUID and reuse flag, the store total, the
 * converted amount with its currency and rate, a fingerprint, language, currency and locale, and
 * the cart snapshot.
 */
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

public class BarionCartQuote
{
    public Guid OrderGuid { get; set; }
    public bool Reused { get; set; }

    public decimal OrderTotal { get; set; }

    public decimal Amount { get; set; }
    public Currency? Currency { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }

    public string Fingerprint { get; set; }

    public int LanguageId { get; set; }
    public int CurrencyId { get; set; }
    public string Locale { get; set; }

    public BarionCartSnapshot Snapshot { get; set; }
}
