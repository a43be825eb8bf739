/*
 * Describes a failed payment-gateway call: the status, error codes, title, description, payment id
 * and raw body it carries, plus category flags derived from the status and codes. IsCode and
 * Mentions do case-insensitive matching against the stored codes and texts. Temporary failures are
 * built with only a status and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Payments.BarionPayment.Services
{
    public class BarionException : Exception
    {
        /// <summary>
        /// Wraps another exception. Status 0 makes IsTransport true, and the empty code list makes
        /// every IsCode check false.
        /// </summary>
        public BarionException(string message, Exception inner) : base(message, inner)
        {
            Status = 0;
            ErrorCodes = new List<string>();
        }

        public BarionException(int status, string message, string errorCode, string title, string description,
            string paymentId, string rawBody, bool isRouteNotFound, IList<string> errorCodes) : base(message)
        {
            Status = status;
            ErrorCode = errorCode;
            Title = title;
            Description = description;
            PaymentId = paymentId;
            RawBody = rawBody;
            IsRouteNotFound = isRouteNotFound;
            // With no list given, a non-blank errorCode becomes a one-item list and a blank one an
            // empty list. A list that is passed is kept as it is, even if it leaves errorCode out.
            ErrorCodes = errorCodes ?? (string.IsNullOrWhiteSpace(errorCode) ? new List<string>() : new List<string> { errorCode });
        }

        public int Status { get; }
        public string ErrorCode { get; }
        public IList<string> ErrorCodes { get; }
        public string Title { get; }
        public string Description { get; }
        public string PaymentId { get; }
        public string RawBody { get; }
        public bool IsRouteNotFound { get; }

        public bool IsUnauthorized
        {
            get { return Status == 401 || IsCode(BarionDefaults.ErrorAuthenticationFailed); }
        }

        public bool IsValidation
        {
            get { return Status == 400 || IsCode(BarionDefaults.ErrorModelValidation, "4): Required field is missing"); }
        }

        public bool IsRateLimited
        {
            get { return Status == 429; }
        }

        public bool IsTransport
        {
            // Status 0 means no HTTP status was set, as with the wrapping constructor. For
            // example, 503 counts as transport but 429 does not.
            get { return Status == 0 || Status >= 500; }
        }

        public bool IsCode(params string[] codes)
        {
            if (codes == null || codes.Length == 0)
                return false;

            // Only the stored codes are trimmed, not the requested ones. A stored " x " matches
            // "X", but a stored "x" does not match " x".
            return ErrorCodes.Any(e => !string.IsNullOrWhiteSpace(e) && codes.Any(c => string.Equals(c, e.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        public bool Mentions(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return false;

            word = word.Trim();
            // Null texts count as empty and only the word is trimmed. This is a substring check,
            // so "fail" matches "Failed".
            return (Title ?? "").Contains(word, StringComparison.OrdinalIgnoreCase) ||
                   (Description ?? "").Contains(word, StringComparison.OrdinalIgnoreCase) ||
                   (Message ?? "").Contains(word, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A state the gateway may leave on the next call (unknown payment, transaction not stored yet)
    /// </summary>
    public class BarionTemporaryException(int status, string message)
        : BarionException(status, message, null, null, null, null, null, false, null);

    /// <summary>
    /// The gateway's answer lacks what the configuration of the payment needs
    /// </summary>
    public class BarionConfigurationException(string message) : Nop.Core.NopException(message);
}
