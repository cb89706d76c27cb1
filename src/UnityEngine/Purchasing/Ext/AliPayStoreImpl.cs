/*
 * Pays an order through common.AliPay and turns its result into the biller's answer. Success and
 * Cancelled go to the matching base-class handlers, and any other result counts as a failure.
 * CNStoreImpl calls DoPurchase once the backend has made the order.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing.Extension;
namespace UnityEngine.Purchasing.Ext
{
	public class AliPayStoreImpl : AbstractCNStore
	{
		public const string name = "SubStore_AliPay";

		protected override string storeName
		{
			get
			{
				return AliPayStoreImpl.name;
			}
		}

		internal override void DoPurchase(IStoreCallback biller, string orderId, Sku sku, string developerPayload)
		{
			try
			{
				// The amount is sku.localizedPrice. It is 0 for a product that RetrieveProducts
				// had no details for, because CNStoreImpl.Purchase then builds a Sku holding only
				// the id.
				InstanceTemplate<common.AliPay>.instance.Pay(orderId, sku.orderDescription, sku.localizedPrice, delegate(common.AliPay.PayResult payResult, string message)
				{
					if (payResult == common.AliPay.PayResult.Success)
					{
						this.OnPurchaseSucceeded(biller, sku, orderId, developerPayload, message);
					}
					else if (payResult == common.AliPay.PayResult.Cancelled)
					{
						this.OnPurchaseCancelled(biller, sku, orderId, developerPayload, message);
					}
					else
					{
						this.OnPurchaseFailed(biller, sku, orderId, developerPayload, message);
					}
				});
			}
			catch (Exception ex)
			{
				// Only an exception thrown while Pay is being called is caught here. One thrown
				// later inside the result delegate is not caught.
				biller.OnPurchaseFailed(new PurchaseFailureDescription(sku.storeSpecificId, PurchaseFailureReason.PaymentDeclined, "error: developerPayload =\"" + developerPayload + "\", " + ex.Message));
			}
		}
	}
}
