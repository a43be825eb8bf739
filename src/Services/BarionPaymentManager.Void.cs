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
	private static string GetPaymentReference(BarionTransaction transaction)
	{
		if (string.IsNullOrWhiteSpace(transaction.PaymentId))
		{
			return global::_003Ca_003Ebro._0024414(84516) + transaction.Stamp + global::_003Ca_003Ebro._0024411(83715);
		}
		return transaction.PaymentId;
	}

	private static string DescribeStatus(BarionPaymentData data)
	{
		if (!string.IsNullOrWhiteSpace(data.ShopTransactionStatus) && !BarionStatus.Is(data.ShopTransactionStatus, data.PaymentStatus))
		{
			return data.PaymentStatus + global::_003Ca_003Ebro._0024413(607) + data.ShopTransactionStatus + global::_003Ca_003Ebro._0024414(84629);
		}
		return data.PaymentStatus;
	}

	private static string GetTestModeLabel(BarionTransaction transaction)
	{
		if (!transaction.IsTest)
		{
			return string.Empty;
		}
		return global::_003Ca_003Ebro._0024412(85502);
	}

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
		VoidPaymentResult voidPaymentResult = new VoidPaymentResult();
		Order order = voidPaymentRequest.Order;
		BarionPaymentSettings settings = await LoadSettingsAsync(order.StoreId);
		if (!HasCredentials(settings))
		{
			voidPaymentResult.AddError(global::_003Ca_003Ebro._0024412(85705));
			return voidPaymentResult;
		}
		try
		{
			var (barionTransaction, paymentId, transactionId) = await ResolveCompletionContextAsync(order);
			if (string.IsNullOrWhiteSpace(paymentId))
			{
				voidPaymentResult.AddError(global::_003Ca_003Ebro._0024413(16987));
				return voidPaymentResult;
			}
			BarionCredentials barionCredentials = ((barionTransaction != null) ? GetBarionCredentials(settings, barionTransaction) : GetCredentials(settings));

			using Helpers.BarionOrderLock.Handle orderLock = await Helpers.BarionOrderLock.LockAsync(order.OrderGuid, BarionDefaults.OrderLockWaitMs);

			if (!orderLock.Entered)
			{
				voidPaymentResult.AddError(global::_003Ca_003Ebro._0024411(87657));
				return voidPaymentResult;
			}
			BarionPaymentData current = await GetPaymentDataAsync(barionCredentials, paymentId, barionTransaction, transactionId);
			if (current == null)
			{
				voidPaymentResult.AddError(global::_003Ca_003Ebro._0024414(84709) + paymentId + global::_003Ca_003Ebro._0024412(87198));
				return voidPaymentResult;
			}
			if (current.IsCancelled)
			{
				await HandlePaymentCanceledAsync(barionTransaction, current);
				voidPaymentResult.NewPaymentStatus = PaymentStatus.Voided;
				await SaveOrderNoteAsync(order, global::_003Ca_003Ebro._0024415(16973) + paymentId + global::_003Ca_003Ebro._0024412(87251) + current.PaymentStatus + global::_003Ca_003Ebro._0024413(16991), false, false);
				return voidPaymentResult;
			}
			if (!current.IsAuthorized)
			{
				voidPaymentResult.AddError(global::_003Ca_003Ebro._0024414(84747) + DescribeStatus(current) + global::_003Ca_003Ebro._0024414(84749));
				return voidPaymentResult;
			}
			string text = global::_003Ca_003Ebro._0024414(84735) + ((barionTransaction?.Id.ToString()) ?? (global::_003Ca_003Ebro._0024415(16955) + order.Id));
			bool flag = IsDelayedCapture(barionTransaction, current);
			BarionFinishResponse barionFinishResponse;
			if (flag)
			{
				barionFinishResponse = await _barionApiClient.CancelAuthorizationAsync(barionCredentials, new BarionCancelAuthorizationRequest
				{
					POSKey = barionCredentials.PosKey,
					PaymentId = paymentId
				}, text);
			}
			else
			{
                if (transactionId == null)
                {
					transactionId = current.ShopTransactionId;
                }
                if (string.IsNullOrWhiteSpace(transactionId))
				{
					voidPaymentResult.AddError(global::_003Ca_003Ebro._0024414(84877) + paymentId + global::_003Ca_003Ebro._0024412(86376));
					return voidPaymentResult;
				}
				BarionFinishRequest barionFinishRequest = new BarionFinishRequest
				{
					POSKey = barionCredentials.PosKey,
					PaymentId = paymentId
				};
				barionFinishRequest.Transactions.Add(new BarionTransactionToFinish
				{
					TransactionId = transactionId,
					Total = decimal.Zero,
					Comment = BarionTextHelper.Truncate(global::_003Ca_003Ebro._0024412(85531) + order.CustomOrderNumber + global::_003Ca_003Ebro._0024411(87198), BarionDefaults.CommentMaxLength)
				});
				barionFinishResponse = await _barionApiClient.FinishReservationAsync(barionCredentials, barionFinishRequest, text);
			}
			if (barionFinishResponse.IsSuccessful == false)
			{
				voidPaymentResult.AddError(global::_003Ca_003Ebro._0024411(87354) + barionFinishResponse.Status + global::_003Ca_003Ebro._0024412(88075));
				return voidPaymentResult;
			}
			BarionPaymentData voided = current;
			bool done = false;
			try
			{
				BarionPaymentData barionPaymentData = await GetPaymentDataAsync(barionCredentials, paymentId, barionTransaction, transactionId);
				if (barionPaymentData != null)
				{
					voided = barionPaymentData;
					done = (barionPaymentData.IsCancelled || (BarionStatus.Is(barionPaymentData.PaymentStatus, global::_003Ca_003Ebro._0024411(87536)) && barionPaymentData.Total.GetValueOrDefault() == decimal.Zero));
				}
				else
				{
					done = IsFinishAccepted(barionFinishResponse);
				}
			}
			catch (BarionException ex)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024415(16901) + order.Id + global::_003Ca_003Ebro._0024415(16923) + ex.Message + global::_003Ca_003Ebro._0024411(87198));
				done = IsFinishAccepted(barionFinishResponse);
			}
			if (!done)
			{
				voidPaymentResult.AddError(global::_003Ca_003Ebro._0024412(85372) + (barionFinishResponse.Status ?? voided.PaymentStatus) + global::_003Ca_003Ebro._0024412(88075));
				return voidPaymentResult;
			}
			await HandlePaymentCanceledAsync(barionTransaction, voided);
			voidPaymentResult.NewPaymentStatus = PaymentStatus.Voided;
			string text2 = ((barionTransaction == null) ? (current.ShopTotal.HasValue ? BarionMoney.Format(current.ShopTotal.Value, current.ShopCurrency) : string.Empty) : BarionMoney.Format(barionTransaction.Amount, barionTransaction.CurrencyCode));
			await SaveOrderNoteAsync(order, global::_003Ca_003Ebro._0024415(16973) + paymentId + global::_003Ca_003Ebro._0024414(84754) + (flag ? global::_003Ca_003Ebro._0024413(17070) : global::_003Ca_003Ebro._0024415(16978)) + global::_003Ca_003Ebro._0024414(84879) + text2 + global::_003Ca_003Ebro._0024415(16999), false, false);
			if (_showDebugInfo)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024415(16901) + order.Id + global::_003Ca_003Ebro._0024414(84536) + paymentId + global::_003Ca_003Ebro._0024412(85084) + flag + global::_003Ca_003Ebro._0024411(86935) + barionFinishResponse.Status + global::_003Ca_003Ebro._0024413(16938) + voided.PaymentStatus);
			}
		}
		catch (BarionException ex2)
		{
			if (_showDebugInfo)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024414(84537) + order.Id + global::_003Ca_003Ebro._0024414(84648) + ex2.Status + global::_003Ca_003Ebro._0024415(16916) + ex2.ErrorCode + global::_003Ca_003Ebro._0024415(16916) + ex2.Message);
			}
			voidPaymentResult.AddError(global::_003Ca_003Ebro._0024414(84621) + ex2.Message);
		}
		catch (Exception ex3)
		{
			if (_showDebugInfo)
			{
				await LogMessageAsync(global::_003Ca_003Ebro._0024414(84537) + order.Id + global::_003Ca_003Ebro._0024413(16579) + ex3.Message);
			}
			voidPaymentResult.AddError((ex3.InnerException != null) ? ex3.InnerException.Message : ex3.Message);
		}
		return voidPaymentResult;
	}
}
