/*
 * Outcome of confirming a payment, built through static factories that each set one
 * BarionConfirmState together with the order or, for failures, the warnings. Callers read State,
 * the InProgress shortcut and IsBusy to decide what to show.
 */
using System.Collections.Generic;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

public class BarionConfirmResult
{
    public BarionConfirmState State { get; set; }
    public Order Order { get; set; }
    public IList<string> Warnings { get; set; }
    public bool Refunded { get; set; }
    public bool IsBusy { get; set; }
    public bool InProgress => State == BarionConfirmState.InProgress;

    public BarionConfirmResult()
    {
        // Warnings starts empty, so Final can append to it and callers can enumerate it without a
        // null check.
        Warnings = new List<string>();
    }

    public static BarionConfirmResult Paid(Order order)
    {
        return new BarionConfirmResult
        {
            State = BarionConfirmState.Paid,
            Order = order
        };
    }

    public static BarionConfirmResult Authorized(Order order)
    {
        return new BarionConfirmResult
        {
            State = BarionConfirmState.Authorized,
            Order = order
        };
    }

    public static BarionConfirmResult Pending(Order order)
    {
        return new BarionConfirmResult
        {
            State = BarionConfirmState.Pending,
            Order = order
        };
    }

    /// <summary>
    /// With no order there is nothing left to wait on, so a busy result becomes Final; with an
    /// order it is InProgress, and IsBusy is true either way.
    /// </summary>
    public static BarionConfirmResult Busy(Order order)
    {
        return new BarionConfirmResult
        {
            State = order == null ? BarionConfirmState.Final : BarionConfirmState.InProgress,
            Order = order,
            IsBusy = true
        };
    }

    public static BarionConfirmResult NotPaid(Order order)
    {
        return new BarionConfirmResult
        {
            State = BarionConfirmState.NotPaid,
            Order = order
        };
    }

    public static BarionConfirmResult Failed(IList<string> warnings, bool refunded = false)
    {
        return new BarionConfirmResult
        {
            State = BarionConfirmState.Failed,
            Warnings = warnings ?? new List<string>(),
            Refunded = refunded
        };
    }

    public static BarionConfirmResult Final(string message, Order order = null)
    {
        BarionConfirmResult result = new BarionConfirmResult
        {
            State = BarionConfirmState.Final,
            Order = order
        };
        // Blank messages are dropped, so Final("  ") yields no warnings.
        if (!string.IsNullOrWhiteSpace(message))
        {
            result.Warnings.Add(message);
        }
        return result;
    }
}
