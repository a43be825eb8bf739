using System.Threading.Tasks;

using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// A Barion Web API client interface.
public interface IBarionApiClient
{
    /// Start Payment.
    /// Credentials.
    /// Payment request.
    /// Idempotency key.
    /// A task that represents the asynchronous operation.
    /// The task result contains the start response.
    Task<BarionStartResponse> StartPaymentAsync(
        BarionCredentials credentials,
        BarionStartRequest request,
        string idempotencyKey);

    /// Get Payment State.
    /// Credentials.
    /// Payment ID.
    /// A task that represents the asynchronous operation.
    /// The task result contains the payment state.
    Task<BarionPaymentState> GetPaymentStateAsync(
        BarionCredentials credentials,
        string paymentId,
        bool quick = false);

    /// Refund a Transaction.
    /// Credentials.
    /// Refund request.
    /// Idempotency key.
    /// A task that represents the asynchronous operation.
    /// The task result contains the refund response.
    Task<BarionRefundResponse> RefundAsync(
        BarionCredentials credentials,
        BarionRefundRequest request,
        string idempotencyKey);

    /// Capture
    /// Credentials.
    /// Finish payment request.
    /// Idempotency key.
    /// A task that represents the asynchronous operation.
    /// The task result contains the finish response.
    Task<BarionFinishResponse> CaptureAsync(
        BarionCredentials credentials,
        BarionFinishRequest request,
        string idempotencyKey);

    /// Finish Reservation
    /// Credentials.
    /// Finish payment request.
    /// Idempotency key.
    /// A task that represents the asynchronous operation.
    /// The task result contains the finish response.
    Task<BarionFinishResponse> FinishReservationAsync(
        BarionCredentials credentials,
        BarionFinishRequest request,
        string idempotencyKey);

    /// Cancel Authorization
    /// Credentials.
    /// Cancel request.
    /// Idempotency key.
    /// A task that represents the asynchronous operation.
    /// The task result contains the finish response.
    Task<BarionFinishResponse> CancelAuthorizationAsync(
        BarionCredentials credentials,
        BarionCancelAuthorizationRequest request,
        string idempotencyKey);
}
