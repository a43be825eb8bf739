namespace MelveVo.Plugin.Payments.BarionPayment.Services
{
    using MelveVo.Plugin.Payments.BarionPayment.Domain;
    using Nop.Core;
    using Nop.Core.Domain.Orders;
    using System;
    using System.Threading.Tasks;
    public partial class BarionPaymentManager : IBarionPaymentManager
    {
        public async Task ApplyRefundStatusAsync(MelveVo.Plugin.Payments.BarionPayment.Domain.BarionRefund refund, MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransaction transaction, Order order, bool completed)
        {
            string par="";
            par=MelveVo.Plugin.Payments.BarionPayment.Helpers.BarionMoney.Format(refund.Amount, refund.CurrencyCode);
            MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransaction barionTransaction= ((null!=transaction)?(await this._barionTransactionService.GetTransactionByIdAsync(transaction.Id)):null);
            if (completed)
            {
                if (null!=barionTransaction && MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransactionStatus.Refunded!=barionTransaction.Status)
                {
                    barionTransaction.Status=MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransactionStatus.Refunded;
                    barionTransaction.Note="Bar"+"io refund compl"+"eted: "+GetRefundReference(refund)+".";
                    await this._barionTransactionService.UpdateTransactionAsync(barionTransaction);
                }
                await this.LogMessageAsync("Ref"+"und"+" "+GetRefundReference(refund)+" c"+"ompleted ("+par+") - p"+"aymentId="+refund.PaymentId+".");
                if (null!=order)
                {
                    await this.SaveOrderNoteAsync(order, "Refund"+" "+GetRefundReference(refund)+" c"+"ompleted ("+par+") - p"+"aymentId="+refund.PaymentId+".");
                }
            }
            else
            {
                if (null != barionTransaction && barionTransaction.Status == MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransactionStatus.Refunded)
                {
                    barionTransaction.Status = ((barionTransaction.OrderId <= 0 ? MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransactionStatus.OrderFailed : MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransactionStatus.Revoked));
                    if (MelveVo.Plugin.Payments.BarionPayment.Domain.BarionTransactionStatus.OrderFailed == barionTransaction.Status)
                        barionTransaction.OrderAttempts = Math.Max(barionTransaction.OrderAttempts, BarionDefaults.MaxOrderAttempts);
                    barionTransaction.Note = "Barion"+" "+"refund canc"+"elled"+" "+"during c"+"ompletion: "+GetRefundReference(refund)+".";
                    await this._barionTransactionService.UpdateTransactionAsync(barionTransaction);
                }
                string err = "Barion"+" "+"refund "+GetRefundReference(refund)+" c"+"ompleted ("+par+")"+" "+"but the or"+"der can not be complet"+"ed (paymentId=" + refund.PaymentId + ").";
                await this._logger.ErrorAsync(err);
                if (null != order)
                {
                    await this.SaveOrderNoteAsync(order, err);
                }
            }
        }
        public virtual async Task CompleteRefundAsync(MelveVo.Plugin.Payments.BarionPayment.Domain.BarionRefund refund,string how)
        {
            bool bl3 = refund.Status == BarionRefundStatus.Completed;
            refund.Status = BarionRefundStatus.Completed;
            refund.Message = "Refund recei"+"ved "+"via"+" "+how+".";
            await this._barionTransactionService.UpdateRefundAsync(refund);
            BarionTransaction transaction = refund.TransactionId <= 0 ? null : await this._barionTransactionService.GetTransactionByIdAsync(refund.TransactionId);
            Order order = refund.OrderId <= 0 ? null : await this._orderService.GetOrderByIdAsync(refund.OrderId);
            if (refund.Automatic)
            {
                if (!bl3)
                    await this.ApplyRefundStatusAsync(refund, transaction, order, true);
            }
            else if (!refund.Booked && refund.OrderId > 0)
                await this.FinalizeRefundAsync(refund);
            else if (null != order)
                await this.SaveOrderNoteAsync(order,"Refund"+" "+GetRefundReference(refund)+" recei"+"ved ("+MelveVo.Plugin.Payments.BarionPayment.Helpers.BarionMoney.Format(refund.Amount,refund.CurrencyCode)+") but the or"+"der can not be complet"+"ed.");
        }
    }
}
