namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

/// Confirmation state of a payment.
public enum BarionConfirmState
{
    Paid = 0,
    Authorized = 1,
    Pending = 2,
    Failed = 3,
    Final = 4,
    InProgress = 5,
    NotPaid = 6,
}

/// How the order items are sent.
public enum BarionItemsMode
{
    Summary = 0,
    Detailed = 1,
}

/// Payment type.
public enum BarionPaymentType
{
    Immediate = 0,
    Reservation = 1,
    DelayedCapture = 2,
}

/// Refund status.
public enum BarionRefundStatus
{
    Requested = 0,
    Completed = 10,
    Rejected = 20,
    Unknown = 30,
}

/// Transaction status.
public enum BarionTransactionStatus
{
    Created = 0,
    Pending = 10,
    Authorized = 15,
    Paid = 20,
    Failed = 30,
    OrderFailed = 40,
    Expired = 50,
    Error = 60,
    Duplicate = 70,
    Refunded = 80,
    Revoked = 85,
    Voided = 90,
}

/// When the order is created.
public enum CreateOrderMode
{
    BeforePayment = 0,
    AfterPayment = 2,
}
