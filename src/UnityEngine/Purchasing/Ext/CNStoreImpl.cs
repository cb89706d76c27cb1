/*
 * Sells through a chain of steps. RetrieveProducts asks the channel SDK for each product's details
 * and caches them as Skus. Purchase picks the sub-store registered under BuildEnv.payChannel, asks
 * Fed to create a backend order, and only then passes the order id to that sub-store's DoPurchase.
 * Each answer goes back through the IStoreCallback that Initialize saved, so Initialize must run
 * before the other calls.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing.Ext
{
	/// <summary>
	/// The store for Chinese channels: products come from the channel SDK, orders from the
	/// backend, and the payment goes through the sub-store that BuildEnv.payChannel names.
	/// </summary>
	public class CNStoreImpl : IStore
	{
		/// <summary>
		/// Static, so every CNStoreImpl shares it. It is keyed by names such as
		/// AliPayStoreImpl.name, and registering a name a second time replaces the earlier store.
		/// </summary>
		private static Dictionary<string, AbstractCNStore> subStores = new Dictionary<string, AbstractCNStore>();

		private IStoreCallback biller;

		/// <summary>
		/// Written by RetrieveProducts and read by Purchase.
		/// </summary>
		private Dictionary<string, Sku> skus = new Dictionary<string, Sku>();

		public static void RegisterSubStore(string name, AbstractCNStore store)
		{
			subStores[name] = store;
		}

		public void Initialize(IStoreCallback callback)
		{
			this.biller = callback;
		}

		/// <summary>
		/// Answers the products the channel SDK has details for, and leaves out the others.
		/// </summary>
		public void RetrieveProducts(System.Collections.ObjectModel.ReadOnlyCollection<ProductDefinition> products)
		{
			List<ProductDescription> list = new List<ProductDescription>();
			foreach (ProductDefinition current in products)
			{
				// A product the SDK has no details for is skipped. It then has no Sku, and the
				// list given to the biller is shorter than the request.
				JSONClass details = common.ChannelSdk.instance.GetProductDetails(current.storeSpecificId, null);
				if (details == null)
				{
					continue;
				}
				Sku sku = new Sku
				{
					storeSpecificId = current.storeSpecificId,
					priceString = details["price"],
					title = details["title"],
					description = details["description"],
					currencyCode = details["price_currency_code"],
					localizedPrice = details["price_amount"].AsFloat,
					orderDescription = details["title"]
				};
				// Retrieving the same id again replaces its cached Sku.
				skus[current.storeSpecificId] = sku;
				ProductMetadata metadata = new ProductMetadata(sku.priceString, sku.title, sku.description, sku.currencyCode, (decimal)sku.localizedPrice);
				list.Add(new ProductDescription(current.storeSpecificId, metadata));
			}
			this.biller.OnProductsRetrieved(list);
		}

		public void Purchase(ProductDefinition product, string developerPayload)
		{
			Sku sku;
			if (!skus.TryGetValue(product.storeSpecificId, out sku))
			{
				// Fallback Sku: the id doubles as order description, the strings stay null and the
				// price is 0.
				sku = new Sku { storeSpecificId = product.storeSpecificId, orderDescription = product.storeSpecificId };
			}
			AbstractCNStore subStore;
			string channel = BuildEnv.payChannel;
			// With no channel, or no store registered under it, the purchase fails with
			// PurchasingUnavailable before any backend order is created.
			if (channel == null || !subStores.TryGetValue(channel, out subStore))
			{
				Debug.LogErrorFormat("CNStoreImpl, no sub-store for pay channel {0}", channel);
				this.biller.OnPurchaseFailed(new PurchaseFailureDescription(product.storeSpecificId, PurchaseFailureReason.PurchasingUnavailable, "no pay channel"));
				return;
			}
			// The sub-store runs only after the backend answers Success. On any other status the
			// purchase fails without reaching a payment channel.
			InstanceTemplate<federation.Fed>.instance.Payment_CreateOrder(product.storeSpecificId, delegate(string orderId, string notifyUrl, federation.Payment.OrderStatus status)
			{
				if (status == federation.Payment.OrderStatus.Success)
				{
					subStore.DoPurchase(this.biller, orderId, sku, developerPayload);
				}
				else
				{
					Debug.LogError("CNStoreImpl, Failed to create order");
					this.biller.OnPurchaseFailed(new PurchaseFailureDescription(product.storeSpecificId, PurchaseFailureReason.DuplicateTransaction, "failed to create order"));
				}
			});
		}

		/// <summary>
		/// Only logs; the transaction is not confirmed anywhere from here.
		/// </summary>
		public void FinishTransaction(ProductDefinition product, string transactionId)
		{
			Debug.LogFormat("CNStoreImpl, FinishTransaction orderId = {0}, productId = {1}", transactionId, product.storeSpecificId);
		}
	}
}
