/*
 * Connects Unity IAP to the InTouch payment SDK and the Fed backend. RetrieveProducts matches the
 * SDK's SKU list against the requested product ids and reports descriptions to the callback stored
 * by Initialize, so Initialize must run first. Purchase has Fed create an order, passes the order
 * id and a notify URL to the SDK's Pay, and maps the pay result to success or failure on that
 * callback. Each stage is reported through Track as a "_store" event carrying store name, action,
 * product id and order id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing.Ext
{
	public class InTouchStoreImpl : IStore
	{
		public const string name = "InTouch";

		/// <summary>
		/// Set by Initialize; every result of RetrieveProducts and Purchase goes through it.
		/// </summary>
		private IStoreCallback biller;

		public InTouchStoreImpl()
		{
		}

		public void Initialize(IStoreCallback callback)
		{
			this.biller = callback;
		}

		/// <summary>
		/// Returns the first SKU whose productId equals the id, or null when none does.
		/// </summary>
		private common.inTouch.SkuDetail FindSku(string storeSpecificId, List<common.inTouch.SkuDetail> skus)
		{
			return skus.Find((common.inTouch.SkuDetail sku) => sku.productId == storeSpecificId);
		}

		public void RetrieveProducts(System.Collections.ObjectModel.ReadOnlyCollection<ProductDefinition> products)
		{
			InstanceTemplate<common.inTouch>.instance.GetSkuDetails(delegate(List<common.inTouch.SkuDetail> skus)
			{
				// When the SDK returns null, the callback is never told that products were
				// retrieved.
				if (skus != null)
				{
					List<ProductDescription> list = new List<ProductDescription>();
					foreach (ProductDefinition current in products)
					{
						common.inTouch.SkuDetail skuDetail = this.FindSku(current.storeSpecificId, skus);
						// Products with no matching SKU are left out of the list without a log.
						if (skuDetail != null)
						{
							try
							{
								ProductMetadata metadata = new ProductMetadata(skuDetail.price, skuDetail.title, skuDetail.description, skuDetail.price_currency_code, (decimal)skuDetail.price_ammount);
								ProductDescription item = new ProductDescription(current.storeSpecificId, metadata);
								list.Add(item);
							}
							catch (Exception ex)
							{
								Debug.LogErrorFormat("InTouchStoreImpl, RetrieveProducts error {0} when process {1}", new object[]
								{
									ex.Message,
									skuDetail.ToString()
								});
							}
						}
					}
					this.biller.OnProductsRetrieved(list);
				}
			});
		}

		/// <summary>
		/// Builds the base event fields, with an empty order_id when none is given, then merges
		/// additionalParams over them; an existing key is replaced and a warning logs its old
		/// value.
		/// </summary>
		private void Track(string action, string storeSpecificId, string orderId = null, Dictionary<string, string> additionalParams = null)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>
			{
				{
					"store",
					InTouchStoreImpl.name
				},
				{
					"action",
					action
				},
				{
					"item_id",
					storeSpecificId
				},
				{
					"order_id",
					string.IsNullOrEmpty(orderId) ? string.Empty : orderId
				}
			};
			if (additionalParams != null)
			{
				foreach (KeyValuePair<string, string> current in additionalParams)
				{
					if (dictionary.ContainsKey(current.Key))
					{
						string text = dictionary[current.Key];
						Debug.LogWarningFormat("InTouchStoreImpl, tracking param {0} = {1} overwrites previous value {2}", new object[]
						{
							current.Key,
							current.Value,
							text
						});
					}
					dictionary[current.Key] = current.Value;
				}
			}
			InstanceTemplate<federation.Fed>.instance.Tracking_Critical("_store", dictionary);
		}

		public void Purchase(ProductDefinition product, string developerPayload)
		{
			this.Track("start_purchase", product.storeSpecificId, null, null);
			// The order id from this callback ties together all later events and the purchase
			// result.
			InstanceTemplate<federation.Fed>.instance.Payment_CreateOrder(product.storeSpecificId, delegate(string orderId, string notifyUrl, federation.Payment.OrderStatus status)
			{
				if (status == federation.Payment.OrderStatus.Success)
				{
					Uri uri = null;
					try
					{
						// Resolves the store name relative to notifyUrl: a base path ending in '/'
						// gets "InTouch" appended, otherwise its last segment is replaced; an
						// invalid notifyUrl throws and fails the purchase.
						uri = new Uri(new Uri(notifyUrl), InTouchStoreImpl.name);
					}
					catch
					{
						Debug.LogErrorFormat("InTouchStoreImpl, Notify url error, {0} {1}", new object[]
						{
							notifyUrl,
							InTouchStoreImpl.name
						});
						this.biller.OnPurchaseFailed(new PurchaseFailureDescription(product.storeSpecificId, PurchaseFailureReason.DuplicateTransaction, "failed to create order"));
						return;
					}
					this.Track("order_created", product.storeSpecificId, orderId, null);
					common.inTouch.Payment payment = new common.inTouch.Payment(orderId, product.storeSpecificId, uri.ToString(), developerPayload);
					InstanceTemplate<common.inTouch>.instance.Pay(payment, delegate(common.inTouch.PayResult result, common.inTouch.PayResultDetail detail)
					{
						if (result == common.inTouch.PayResult.Success)
						{
							Debug.Log("InTouchStoreImpl, Pay successed " + orderId);
							this.Track("order_paid", product.storeSpecificId, orderId, new Dictionary<string, string>
							{
								{
									"streamId",
									detail.consumeStreamId
								},
								{
									"payChannel",
									detail.payChannel
								},
								{
									"isTest",
									detail.isTest.ToString()
								},
								{
									"userInTouchId",
									string.IsNullOrEmpty(detail.userInTouchId) ? string.Empty : detail.userInTouchId
								}
							});
							// The order id serves as both receipt and transaction id.
							this.biller.OnPurchaseSucceeded(product.storeSpecificId, orderId, orderId);
						}
						else if (result == common.inTouch.PayResult.UserCancelled)
						{
							this.Track("order_cancelling", product.storeSpecificId, orderId, null);
							Debug.LogWarning("InTouchStoreImpl, User cancelled order " + orderId);
							// The failure is reported only after the backend cancel call returns;
							// its outcome changes only the message.
							InstanceTemplate<federation.Fed>.instance.Payment_Cancel(orderId, delegate(bool succ)
							{
								this.Track("order_cancelled", product.storeSpecificId, orderId, null);
								this.biller.OnPurchaseFailed(new PurchaseFailureDescription(product.storeSpecificId, PurchaseFailureReason.UserCancelled, succ ? "user cancelled" : "user cancelled but failed to communicate with server."));
							});
						}
						else if (result == common.inTouch.PayResult.ProductUnavailable)
						{
							this.Track("order_product_unavailable", product.storeSpecificId, orderId, null);
							Debug.LogErrorFormat("InTouchStoreImpl, Product unavailiable orderId = {0}, storeSpecificId = {1}", new object[]
							{
								orderId,
								product.storeSpecificId
							});
							this.biller.OnPurchaseFailed(new PurchaseFailureDescription(product.storeSpecificId, PurchaseFailureReason.ProductUnavailable, string.Empty));
						}
						else
						{
							// Any other pay result is tracked and logged with the SDK's internal
							// error code.
							this.Track("order_error", product.storeSpecificId, orderId, new Dictionary<string, string>
							{
								{
									"code",
									detail.internalErrorCode.ToString()
								}
							});
							Debug.LogErrorFormat("InTouchStoreImpl, SDK error = {0}", new object[]
							{
								detail.internalErrorCode
							});
							this.biller.OnPurchaseFailed(new PurchaseFailureDescription(product.storeSpecificId, PurchaseFailureReason.DuplicateTransaction, "failed to pay in InTouch store"));
						}
					});
				}
				else
				{
					// Any order status other than Success ends the purchase here, with no order id
					// in the event.
					this.Track("order_create_error", product.storeSpecificId, null, null);
					Debug.LogError("InTouchStoreImpl, Failed to create order");
					this.biller.OnPurchaseFailed(new PurchaseFailureDescription(product.storeSpecificId, PurchaseFailureReason.DuplicateTransaction, "failed to create order"));
				}
			});
		}

		/// <summary>
		/// Only logs; nothing is sent to the SDK or backend.
		/// </summary>
		public void FinishTransaction(ProductDefinition product, string transactionId)
		{
			Debug.LogFormat("InTouchStoreImpl, FinishTransaction orderId = {0}, productId = {1}", new object[]
			{
				transactionId,
				product.storeSpecificId
			});
		}
	}
}
