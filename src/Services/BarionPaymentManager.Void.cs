/*
 * Voids a payment at the gateway and records the outcome on the order. VoidAsync checks
 * credentials, resolves the payment ids, takes a per-order lock and reads the current state. It
 * then either cancels the authorization for delayed capture or finishes the reservation with a
 * zero total, and confirms the result by reading the state again. Failures are returned as errors
 * on the result instead of being thrown. The static helpers format references, status and test
 * labels, copy gateway data onto a transaction, and decide delayed capture and whether a finish
 * response counts as accepted.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
	/// <summary>
	/// Before the gateway has assigned a PaymentId, a reference built around the stamp is returned
	/// instead.
	/// </summary>
	private static string GetPaymentReference(BarionTransaction transaction)
	{
		if (string.IsNullOrWhiteSpace(transaction.PaymentId))
		{
			return global::_003Ca_003Ebro._0024414(84516) + transaction.Stamp + global::_003Ca_003Ebro._0024411(83715);
		}
		return transaction.PaymentId;
	}

	/// <summary>
	/// When a shop transaction status is present and differs from the payment status, both appear
	/// in one text; otherwise the text is just the payment status.
	/// </summary>
	private static string DescribeStatus(BarionPaymentData data)
	{
		if (!string.IsNullOrWhiteSpace(data.ShopTransactionStatus) && !BarionStatus.Is(data.ShopTransactionStatus, data.PaymentStatus))
		{
			return data.PaymentStatus + global::_003Ca_003Ebro._0024413(607) + data.ShopTransactionStatus + global::_003Ca_003Ebro._0024414(84629);
		}
		return data.PaymentStatus;
	}

	/// <summary>
	/// Returns an empty string for live payments and a fixed suffix for test ones, which
	/// FormatDetails appends.
	/// </summary>
	private static string GetTestModeLabel(BarionTransaction transaction)
	{
		if (!transaction.IsTest)
		{
			return string.Empty;
		}
		return global::_003Ca_003Ebro._0024412(85502);
	}

	/// <summary>
	/// The payment status is always overwritten. The other fields change only when the data carries
	/// a non-blank value, so a reply without funding details keeps what was stored before. The
	/// transaction id is filled only if none is known yet.
	/// </summary>
	private static void ApplyPaymentData(BarionTransaction transaction, BarionPaymentData data)
	{
		transaction.BarionStatus = data.PaymentStatus;
		if (!string.IsNullOrWhiteSpace(data.ShopTransactionStatus))
		{
			transaction.ShopTransactionStatus = data.ShopTransactionStatus;
		}
		if (!string.IsNullOrWhiteSpace(data.FundingSource))
		{
			transaction.FundingSource = data.FundingSource;
		}
		if (!string.IsNullOrWhiteSpace(data.FundingText))
		{
			transaction.FundingText = data.FundingText;
		}
		if (string.IsNullOrWhiteSpace(transaction.TransactionId) && !string.IsNullOrWhiteSpace(data.ShopTransactionId))
		{
			transaction.TransactionId = data.ShopTransactionId;
		}
		if (data.HoldUntilUtc.HasValue)
		{
			transaction.HoldUntilUtc = data.HoldUntilUtc;
		}
	}

	/// <summary>
	/// Checked in order: a payment type reported by the gateway decides first, then the stored
	/// transaction's type, and only when both are missing a comparison of the payment or shop
	/// status with a fixed status text.
	/// </summary>
	private static bool IsDelayedCapture(BarionTransaction transaction, BarionPaymentData data)
	{
		if (!string.IsNullOrWhiteSpace(data?.PaymentType))
		{
			return BarionStatus.Is(data.PaymentType, global::_003Ca_003Ebro._0024413(16966));
		}
		if (transaction != null)
		{
			return transaction.PaymentType == BarionPaymentType.DelayedCapture;
		}
		if (!(BarionStatus.Is(data?.PaymentStatus, global::_003Ca_003Ebro._0024411(87094)) || BarionStatus.Is(data?.ShopTransactionStatus, global::_003Ca_003Ebro._0024411(87094))))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// A null response counts as not accepted. Otherwise it is accepted when the success flag is
	/// true, the status is cancelled, or the status matches a fixed text.
	/// </summary>
	private static bool IsFinishAccepted(BarionFinishResponse response)
	{
		if (response != null)
		{
			return response.IsSuccessful == true || BarionStatus.IsCancelled(response.Status) || BarionStatus.Is(response.Status, global::_003Ca_003Ebro._0024414(84747));
		}
		return false;
	}

	public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
	{
		VoidPaymentResult result = new VoidPaymentResult();
		Order order = voidPaymentRequest.Order;
		BarionPaymentSettings settings = await LoadSettingsAsync(order.StoreId);
		// Without valid credentials the gateway is never contacted, and the result carries an
		// error.
		if (!HasCredentials(settings))
		{
			result.AddError(global::_003Ca_003Ebro._0024412(85705));
			return result;
		}
		try
		{
			var (transaction, paymentId, transactionId) = await ResolveCompletionContextAsync(order);
			if (string.IsNullOrWhiteSpace(paymentId))
			{
				result.AddError(global::_003Ca_003Ebro._0024413(16987));
				return result;
			}
			// When a transaction is known, its own test flag chooses the environment, as in
			// GetBarionCredentials.
			BarionCredentials credentials = transaction != null ? GetBarionCredentials(settings, transaction) : GetCredentials(settings);

			using BarionOrderLock.Handle orderLock = await BarionOrderLock.LockAsync(order.OrderGuid, BarionDefaults.OrderLockWaitMs);

			if (!orderLock.Entered)
			{
				result.AddError(global::_003Ca_003Ebro._0024411(87657));
				return result;
			}
			// The state is read under the lock, so the decisions below use data no other operation
			// on this order is changing.
			BarionPaymentData current = await GetPaymentDataAsync(credentials, paymentId, transaction, transactionId);
			if (current == null)
			{
				result.AddError(global::_003Ca_003Ebro._0024414(84709) + paymentId + global::_003Ca_003Ebro._0024412(87198));
				return result;
			}
			// A payment that is already cancelled is marked voided and noted without sending any
			// request to the gateway.
			if (current.IsCancelled)
			{
				await HandlePaymentCanceledAsync(transaction, current);
				result.NewPaymentStatus = PaymentStatus.Voided;
				await SaveOrderNoteAsync(order, global::_003Ca_003Ebro._0024415(16973) + paymentId + global::_003Ca_003Ebro._0024412(87251) + current.PaymentStatus + global::_003Ca_003Ebro._0024413(16991), false, false);
				return result;
			}
			// Only an authorized payment can be voided; any other state returns an error that
			// includes the described status.
			if (!current.IsAuthorized)
			{
				result.AddError(global::_003Ca_003Ebro._0024414(84747) + DescribeStatus(current) + global::_003Ca_003Ebro._0024414(84749));
				return result;
			}
			// The request id is built from the transaction id, or from the order id when there is
			// no transaction, so repeated voids of the same order send the same id.
			string requestId = global::_003Ca_003Ebro._0024414(84735) + (transaction?.Id.ToString() ?? global::_003Ca_003Ebro._0024415(16955) + order.Id);
			bool delayed = IsDelayedCapture(transaction, current);
			BarionFinishResponse response;
			// Delayed-capture payments have their authorization cancelled. Other payments are
			// finished as a reservation with a total of zero for the shop transaction.
			if (delayed)
			{
				response = await _barionApiClient.CancelAuthorizationAsync(credentials, new BarionCancelAuthorizationRequest
				{
					POSKey = credentials.PosKey,
					PaymentId = paymentId
				}, requestId);
			}
			else
			{
                // Falls back to the gateway's shop transaction id only when none was resolved
                // (null). An empty id is caught by the blank check below.
                if (transactionId == null)
                {
					transactionId = current.ShopTransactionId;
                }
                if (string.IsNullOrWhiteSpace(transactionId))
				{
					result.AddError(global::_003Ca_003Ebro._0024414(84877) + paymentId + global::_003Ca_003Ebro._0024412(86376));
					return result;
				}
				BarionFinishRequest request = new BarionFinishRequest
				{
					POSKey = credentials.PosKey,
					PaymentId = paymentId
				};
				request.Transactions.Add(new BarionTransactionToFinish
				{
					TransactionId = transactionId,
					Total = decimal.Zero,
					Comment = BarionTextHelper.Truncate(global::_003Ca_003Ebro._0024412(85531) + order.CustomOrderNumber + global::_003Ca_003Ebro._0024411(87198), BarionDefaults.CommentMaxLength)
				});
				response = await _barionApiClient.FinishReservationAsync(credentials, request, requestId);
			}
			// Only an explicit false fails here. A null success flag goes on to the state check
			// below.
			if (response.IsSuccessful == false)
			{
				result.AddError(global::_003Ca_003Ebro._0024411(87354) + response.Status + global::_003Ca_003Ebro._0024412(88075));
				return result;
			}
			BarionPaymentData voided = current;
			bool done = false;
			try
			{
				// Confirms the void by reading the state again: done when it is cancelled, or when
				// the status matches a fixed text with a zero total. If no state comes back, or
				// reading it throws a gateway error, the finish response alone decides through
				// IsFinishAccepted.
				BarionPaymentData stateAfter = await GetPaymentDataAsync(credentials, paymentId, transaction, transactionId);
				if (stateAfter != null)
				{
					voided = stateAfter;
					done = stateAfter.IsCancelled || (BarionStatus.Is(stateAfter.PaymentStatus, global::_003Ca_003Ebro._0024411(87536)) && stateAfter.Total.GetValueOrDefault() == decimal.Zero);
				}
				else
				{
					done = IsFinishAccepted(response);
				}
			}
			catch (BarionException ex)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024415(16901) + order.Id + global::_003Ca_003Ebro._0024415(16923) + ex.Message + global::_003Ca_003Ebro._0024411(87198));
				done = IsFinishAccepted(response);
			}
			// An unconfirmed void returns an error showing the response status, or the last known
			// payment status when the response has none.
			if (!done)
			{
				result.AddError(global::_003Ca_003Ebro._0024412(85372) + (response.Status ?? voided.PaymentStatus) + global::_003Ca_003Ebro._0024412(88075));
				return result;
			}
			// Uses the state read after the void when one was returned, otherwise the state read
			// before it.
			await HandlePaymentCanceledAsync(transaction, voided);
			result.NewPaymentStatus = PaymentStatus.Voided;
			// The amount shown comes from the transaction when there is one. Otherwise it comes
			// from the gateway's shop total, and it is empty when the gateway reports no total.
			string amount = transaction == null ? (current.ShopTotal.HasValue ? BarionMoney.Format(current.ShopTotal.Value, current.ShopCurrency) : string.Empty) : BarionMoney.Format(transaction.Amount, transaction.CurrencyCode);
			await SaveOrderNoteAsync(order, global::_003Ca_003Ebro._0024415(16973) + paymentId + global::_003Ca_003Ebro._0024414(84754) + (delayed ? global::_003Ca_003Ebro._0024413(17070) : global::_003Ca_003Ebro._0024415(16978)) + global::_003Ca_003Ebro._0024414(84879) + amount + global::_003Ca_003Ebro._0024415(16999), false, false);
			if (_showDebugInfo)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024415(16901) + order.Id + global::_003Ca_003Ebro._0024414(84536) + paymentId + global::_003Ca_003Ebro._0024412(85084) + delayed + global::_003Ca_003Ebro._0024411(86935) + response.Status + global::_003Ca_003Ebro._0024413(16938) + voided.PaymentStatus);
			}
		}
		catch (BarionException ex)
		{
			if (_showDebugInfo)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024414(84537) + order.Id + global::_003Ca_003Ebro._0024414(84648) + ex.Status + global::_003Ca_003Ebro._0024415(16916) + ex.ErrorCode + global::_003Ca_003Ebro._0024415(16916) + ex.Message);
			}
			result.AddError(global::_003Ca_003Ebro._0024414(84621) + ex.Message);
		}
		catch (Exception ex)
		{
			if (_showDebugInfo)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024414(84537) + order.Id + global::_003Ca_003Ebro._0024413(16579) + ex.Message);
			}
			result.AddError((ex.InnerException != null) ? ex.InnerException.Message : ex.Message);
		}
		return result;
	}
}
