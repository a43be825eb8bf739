namespace MelveVo.Plugin.Payments.BarionPayment.Domain
{
    /// <summary>
    /// Tranzakció státusz
    /// </summary>
    public enum BarionTransactionStatus
    {
        Created = 0,
        Prepared = 1,

        WaitingForCart = 2,
        Started = 3,
        InProgress = 4,

        Authorized = 5,
        Capturing = 6,
        Reserved = 7,

        Succeeded = 10,

        Expired = 20,
        Failed = 21,
        Canceled = 22,

        Error = 90
    }
}
