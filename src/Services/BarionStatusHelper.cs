/*
 * Sorts payment and transaction status strings into paid, authorized, waiting, started, cancelled
 * and open states, and recognises refund types. Every check goes through Is, which trims the first
 * value and ignores case. IsStarted combines the paid, authorized and waiting checks, and IsOpen
 * requires a status to be neither started nor cancelled.
 */
namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public static partial class BarionStatus
{
    public const string Prepared = "Prepared";
    public const string Started = "Started";
    public const string InProgress = "InProgress";
    public const string Waiting = "Waiting";
    public const string Reserved = "Reserved";
    public const string Authorized = "Authorized";
    public const string Canceled = "Canceled";
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
    public const string PartiallySucceeded = "PartiallySucceeded";
    public const string Expired = "Expired";
    /// <summary>
    /// Each Tx constant holds the same string as its payment counterpart, so the two can be used
    /// interchangeably.
    /// </summary>
    public const string TxSucceeded = "Succeeded";
    public const string TxReserved = "Reserved";
    public const string TxAuthorized = "Authorized";
    public const string TxPrepared = "Prepared";
    public const string TxStarted = "Started";
    public const string Refund = "Refund";
    public const string FullRefund = "FullRefund";
    public const string PartialRefund = "PartialRefund";

    public static readonly string[] RefundTypes =
    {
        Refund,
        FullRefund,
        PartialRefund
    };

    /// <summary>
    /// Only a is trimmed, so " succeeded " matches Succeeded; a null a never matches a constant.
    /// </summary>
    public static bool Is(string? a, string b)
    {
        return string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPaid(string? payment, string? tx)
    {
        // A Started payment counts as paid only with a Succeeded transaction: ("Started",
        // "Succeeded") is paid, ("Started", null) is not.
        return Is(payment, Succeeded) ||
               (Is(payment, Started) && Is(tx, Succeeded));
    }

    public static bool IsAuthorized(string? payment, string? tx)
    {
        return Is(payment, Reserved) ||
               Is(payment, Authorized) ||
               (Is(payment, InProgress) &&
               (Is(tx, Reserved) || Is(tx, Authorized)));
    }

    public static bool IsWaiting(string? payment)
    {
        return Is(payment, Waiting);
    }

    public static bool IsStarted(string? payment, string? tx)
    {
        return IsPaid(payment, tx) ||
               IsAuthorized(payment, tx) ||
               IsWaiting(payment);
    }

    public static bool IsCancelled(string? payment)
    {
        return Is(payment, Canceled) ||
               Is(payment, Failed) ||
               Is(payment, Expired);
    }

    public static bool IsOpen(string? payment, string? tx)
    {
        // Null or unlisted statuses such as Prepared count as open.
        return !IsStarted(payment, tx) && !IsCancelled(payment);
    }

    public static bool IsRefundType(string? type)
    {
        // The trimmed, case-insensitive comparison applies here too, so "fullrefund" counts as a
        // refund type.
        return RefundTypes.Any(t => Is(type, t));
    }
}
