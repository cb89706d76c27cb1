/*
 * Pays an order through common.ChannelSdk. The result arrives later through the SDK's
 * onPaymentResult callback, not as a return value. DoPurchase installs that handler, then calls
 * Pay. The handler maps Success, Cancelled and any other final result to the base-class answers.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing.Extension;
namespace UnityEngine.Purchasing.Ext
{
	/// <summary>
	/// Pays through the channel SDK; its answer comes back through callbacks.onPaymentResult.
	/// </summary>
	public class ExtChannelStoreImpl : AbstractCNStore
	{
		public const string name = "SubStore_Channel";

		protected override string storeName
		{
			get
			{
				return ExtChannelStoreImpl.name;
			}
		}

		internal override void DoPurchase(IStoreCallback biller, string orderId, Sku sku, string developerPayload)
		{
			try
			{
				// onPaymentResult is a single shared slot. It is set before Pay so an early result
				// is not missed, and a second DoPurchase replaces the first one's handler.
				common.ChannelSdk.instance.callbacks.onPaymentResult = delegate(common.ChannelSdk.PayResult payResult, string message, SimpleJSON.JSONClass extra)
				{
					// Processing is an interim state, so the handler stays in place until a final
					// result arrives.
					if (payResult == common.ChannelSdk.PayResult.Processing)
					{
						return;
					}
					// Cleared on a final result, so any later callback cannot answer this order
					// again.
					common.ChannelSdk.instance.callbacks.onPaymentResult = null;
					if (payResult == common.ChannelSdk.PayResult.Success)
					{
						this.OnPurchaseSucceeded(biller, sku, orderId, developerPayload, message);
					}
					else if (payResult == common.ChannelSdk.PayResult.Cancelled)
					{
						this.OnPurchaseCancelled(biller, sku, orderId, developerPayload, message);
					}
					else
					{
						this.OnPurchaseFailed(biller, sku, orderId, developerPayload, message);
					}
				};
				common.ChannelSdk.instance.Pay(orderId, sku.storeSpecificId, sku.priceString, sku.title, sku.description, sku.currencyCode, sku.localizedPrice, sku.orderDescription, null);
			}
			catch (Exception ex)
			{
				biller.OnPurchaseFailed(new PurchaseFailureDescription(sku.storeSpecificId, PurchaseFailureReason.PaymentDeclined, "error: developerPayload =\"" + developerPayload + "\", " + ex.Message));
			}
		}
	}
}
