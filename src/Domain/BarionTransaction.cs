using System;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain
{
    /// <summary>
    /// Barion tranzakció (fizetési sor)
    /// </summary>
    public class BarionTransaction : Nop.Core.BaseEntity
    {
        /// <summary>
        /// Barion azonosító
        /// </summary>
        public long PaymentRequestId { get; set; }

        /// <summary>
        /// Payment ID (Barion PaymentId)
        /// </summary>
        public string PaymentId { get; set; }

        /// <summary>
        /// TransactionId (opcionális; gyakran később jön)
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Afrontend-hez egyedi ID (tárolhatjuk a Barion-nak és kapcsolat alapján).
        /// </summary>
        public string Stamp { get; set; }

        /// <summary>
        /// A nop oldali OrderNumber, amivel indítottuk (auditálás)
        /// </summary>
        public string OrderNumber { get; set; }

        /// <summary>
        /// Nop Order ID
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// FK a Stores táblára
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// P - PayPal, C - card, Q - QR code
        /// </summary>
        public BarionPaymentType PaymentType { get; set; }

        /// <summary>
        /// Egyedi ID a vásárló azonosításához
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// Egyedi azonosító a rendeléshez
        /// </summary>
        public Guid OrderGuid { get; set; }

        /// <summary>
        /// Fizetósoron szereplő összeg (max: 4-tizedes pontosságú, pl: 546,0000 pl: 55469898)
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Fizetósoron szereplő pénznem
        /// </summary>
        public string CurrencyCode { get; set; }

        /// <summary>
        /// FK: Currency.Id (a tranzakcióhoz mentett pénznem)
        /// </summary>
        public int CurrencyId { get; set; }

        /// <summary>
        /// Pénzváltási arány (a log/history miatt mentjük)
        /// </summary>
        public decimal CurrencyRate { get; set; } = 1m;

        /// <summary>
        /// Alapértelmezetten a rendelés végösszegének adjuk át
        /// </summary>
        public decimal OrderTotal { get; set; }
        public CreateOrderMode Mode { get; set; }
        public BarionItemsMode ItemsMode { get; set; }

        /// <summary>
        /// Customer language
        /// </summary>
        public int LanguageId { get; set; }

        /// <summary>
        /// Status
        /// </summary>
        public BarionTransactionStatus Status { get; set; }

        /// <summary>
        /// Last-status during return processing
        /// </summary>
        public string LastTransitionStatus { get; set; }

        /// <summary>
        /// Callback/return teljes payload-ja JSON-ban
        /// </summary>
        public string? LastPayloadJson { get; set; }

        /// <summary>
        /// Opcionális megjegyzés
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Tárolási idő
        /// </summary>
        public DateTime CreatedOnUTC { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Módosítási idő
        /// </summary>
        public DateTime UpdatedOnUTC { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Teszt mód
        /// </summary>
        public bool IsTest { get; set; }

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
