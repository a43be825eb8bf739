using System;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain
{
    /// <summary>
    /// Barion tranzakció (fizetési sor)
    /// </summary>
    public partial class BarionTransaction : Nop.Core.BaseEntity
    {
        /// <summary>
        /// Barion azonosító
        /// </summary>
        public long PaymentRequestId { get; set; }

        /// <summary>
        /// Last-status during return processing
        /// </summary>
        public string LastTransitionStatus { get; set; }

        /// <summary>
        /// Callback/return teljes payload-ja JSON-ban
        /// </summary>
        public string? LastPayloadJson { get; set; }

        /// <summary>
        /// Opcionális: Barion AmountBreakdown tartalmaz Non-VAT itemet
        /// (ha később akarjuk jelezni az adminban)
        /// </summary>
        public bool HasNonVatItems { get; set; }

        /// <summary>
        /// Ha true, akkor a hozzáadott költségeket nem jogosultuk SimpleProduct-ként hozzáadni. (Lásd: [szerződés] > Pluginok > tételek)
        /// </summary>
        public bool HaveTakenFee { get; set; }

        /// <summary>
        /// Opcionális: ha status-já lett manuálisan változtatva.
        /// </summary>
        public bool CreateCaptureTransaction { get; set; } = false;
    }
}
