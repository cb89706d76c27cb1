using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing.Ext
{
	/// <summary>
	/// A payment channel of the CN store: it pays an order that CNStoreImpl has created and
	/// answers the biller.
	/// </summary>
	public abstract class AbstractCNStore
	{
		protected abstract string storeName { get; }

		internal abstract void DoPurchase(IStoreCallback biller, string orderId, Sku sku, string developerPayload);

		protected void OnPurchaseSucceeded(IStoreCallback biller, Sku sku, string orderId, string developerPayload, string message)
		{
			Debug.LogFormat("{0}, paid order {1}: {2}", storeName, orderId, message);
			biller.OnPurchaseSucceeded(sku.storeSpecificId, orderId, orderId);
		}

		/// <summary>
		/// Cancels the order on the server too, then answers UserCancelled.
		/// </summary>
		protected void OnPurchaseCancelled(IStoreCallback biller, Sku sku, string orderId, string developerPayload, string message)
		{
			Debug.LogWarningFormat("{0}, user cancelled order {1}", storeName, orderId);
			InstanceTemplate<federation.Fed>.instance.Payment_Cancel(orderId, delegate(bool succ)
			{
				biller.OnPurchaseFailed(new PurchaseFailureDescription(sku.storeSpecificId, PurchaseFailureReason.UserCancelled, succ ? "user cancelled" : "user cancelled but failed to communicate with server."));
			});
		}

		protected void OnPurchaseFailed(IStoreCallback biller, Sku sku, string orderId, string developerPayload, string message)
		{
			Debug.LogErrorFormat("{0}, failed to pay order {1}: {2}", storeName, orderId, message);
			biller.OnPurchaseFailed(new PurchaseFailureDescription(sku.storeSpecificId, PurchaseFailureReason.PaymentDeclined, message));
		}
	}
}
