/*
 * Handles the Wechat sub-store purchase: it calls the Wechat SDK's Pay with the order id, SKU
 * description and localized price, and routes Success, Cancelled and any other result, with the
 * SDK message, to the matching base-class handler.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing.Extension;
namespace UnityEngine.Purchasing.Ext
{
	public class WechatStoreImpl : AbstractCNStore
	{
		public const string name = "SubStore_Wechat";

		protected override string storeName
		{
			get
			{
				return WechatStoreImpl.name;
			}
		}

		internal override void DoPurchase(IStoreCallback biller, string orderId, Sku sku, string developerPayload)
		{
			try
			{
				InstanceTemplate<common.Wechat>.instance.Pay(orderId, sku.orderDescription, sku.localizedPrice, delegate(common.Wechat.PayResult payResult, string message)
				{
					if (payResult == common.Wechat.PayResult.Success)
					{
						this.OnPurchaseSucceeded(biller, sku, orderId, developerPayload, message);
					}
					else if (payResult == common.Wechat.PayResult.Cancelled)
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
				biller.OnPurchaseFailed(new PurchaseFailureDescription(sku.storeSpecificId, PurchaseFailureReason.PaymentDeclined, "error: developerPayload =\"" + developerPayload + "\", " + ex.Message));
			}
		}
	}
}
