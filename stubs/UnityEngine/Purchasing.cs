// Stand-in for Unity IAP: the store interfaces and value types the store extensions use, and
// AbstractPurchasingModule, whose registered stores the host reaches through `stores`.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Purchasing
{
    public enum PurchaseFailureReason
    {
        PurchasingUnavailable,
        ProductUnavailable,
        UserCancelled,
        PaymentDeclined,
        DuplicateTransaction
    }

    public class ProductDefinition
    {
        /// <summary>
        /// The id argument is dropped and there is no id property here, while Unity's
        /// ProductDefinition keeps the id alongside storeSpecificId.
        /// </summary>
        public ProductDefinition(string id, string storeSpecificId)
        {
            this.storeSpecificId = storeSpecificId;
        }

        public string storeSpecificId { get; private set; }
    }

    public class ProductMetadata
    {
        public ProductMetadata(string priceString, string title, string description, string currencyCode, decimal localizedPrice)
        {
            localizedPriceString = priceString;
            localizedTitle = title;
            localizedDescription = description;
            isoCurrencyCode = currencyCode;
            this.localizedPrice = localizedPrice;
        }

        public string localizedPriceString { get; private set; }
        public string localizedTitle { get; private set; }
        public string localizedDescription { get; private set; }
        public string isoCurrencyCode { get; private set; }
        public decimal localizedPrice { get; private set; }
    }
}

namespace UnityEngine.Purchasing.Extension
{
    public class ProductDescription
    {
        public ProductDescription(string id, ProductMetadata metadata)
        {
            storeSpecificId = id;
            this.metadata = metadata;
        }

        public string storeSpecificId { get; private set; }
        public ProductMetadata metadata { get; private set; }
    }

    public class PurchaseFailureDescription
    {
        public PurchaseFailureDescription(string productId, PurchaseFailureReason reason, string message)
        {
            this.productId = productId;
            this.reason = reason;
            this.message = message;
        }

        public string productId { get; private set; }
        public PurchaseFailureReason reason { get; private set; }
        public string message { get; private set; }
    }

    public interface IStoreCallback
    {
        void OnProductsRetrieved(List<ProductDescription> products);
        void OnPurchaseSucceeded(string storeSpecificId, string receipt, string transactionIdentifier);
        void OnPurchaseFailed(PurchaseFailureDescription desc);
    }

    public interface IStore
    {
        void Initialize(IStoreCallback callback);
        void RetrieveProducts(ReadOnlyCollection<ProductDefinition> products);
        void Purchase(ProductDefinition product, string developerPayload);
        void FinishTransaction(ProductDefinition product, string transactionId);
    }

    public abstract class AbstractPurchasingModule
    {
        /// <summary>The stores this module registered, by name.</summary>
        public readonly Dictionary<string, IStore> stores = new Dictionary<string, IStore>();

        public abstract void Configure();

        /// <summary>
        /// RegisterStore only puts the store in stores, so a second store under the same name
        /// replaces the first; Unity's module instead passes the store to the binder it was given
        /// in Configure, and keeps no public store map.
        /// </summary>
        protected void RegisterStore(string name, IStore store)
        {
            stores[name] = store;
        }
    }
}
