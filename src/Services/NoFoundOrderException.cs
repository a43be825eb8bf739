/*
 * Exception type with no state of its own; each constructor hands its arguments unchanged to the
 * matching base constructor.
 */
using System;

namespace MelveVo.Plugin.Payments.BarionPayment.Services
{
    /// <summary>
    /// Represents a no found order exception
    /// </summary>
    public class NoFoundOrderException : Exception
    {
        #region Ctor

        public NoFoundOrderException()
            : base()
        {
        }

        public NoFoundOrderException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// err becomes InnerException, so the underlying failure stays reachable.
        /// </summary>
        public NoFoundOrderException(string message, Exception err)
            : base(message, err)
        {
        }

        #endregion
    }
}
