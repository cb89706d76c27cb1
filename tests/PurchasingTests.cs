/*
 * Drives two store implementations through the Unity purchasing IStoreCallback interface. It
 * checks what each purchase reports back, the orders Env.server records and the tracking logs it
 * receives. Biller turns each success or failure into one string in results. Purchase starts one
 * purchase, waits for a new result and returns the id of the order the server created during it.
 * The in-app store test covers each pay result, a bad notify URL and a failed order request. The
 * CN store test repeats decline, success and cancel for each sub-store channel chosen by metadata.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using common;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Ext;
using UnityEngine.Purchasing.Extension;
using Xunit;
using ChannelSdkUnity = UnityEngine.Java.ChannelSdkUnity;

public class PurchasingTests
{
    /// <summary>
    /// Successes are recorded as "ok id receipt transaction", and failures as "reason productId".
    /// Tests compare only the last entry.
    /// </summary>
    class Biller : IStoreCallback
    {
        public List<ProductDescription> products;
        public readonly List<string> results = new List<string>();
        public void OnProductsRetrieved(List<ProductDescription> list) { products = list; }
        public void OnPurchaseSucceeded(string id, string receipt, string transaction) { results.Add("ok " + id + " " + receipt + " " + transaction); }
        public void OnPurchaseFailed(PurchaseFailureDescription desc) { results.Add(desc.reason + " " + desc.productId); }
    }

    static ReadOnlyCollection<ProductDefinition> Products(params string[] ids)
    {
        // Each id serves as both the product id and the store-specific id.
        return ids.Select(id => new ProductDefinition(id, id)).ToList().AsReadOnly();
    }

    static bool Tracked(string action, string orderId)
    {
        // Matches the raw log text, so the key and value must appear exactly as "key":"value" with
        // no spaces.
        return Env.server.logs.Any(l => l.Contains("\"action\":\"" + action + "\"") && l.Contains("\"order_id\":\"" + orderId + "\""));
    }

    static string Purchase(IStore store, Biller biller, string id)
    {
        // The counts are taken before the purchase, so the wait and the order lookup only see what
        // this purchase adds.
        int before = biller.results.Count;
        int orders = Env.server.orders.Count;
        store.Purchase(new ProductDefinition(id, id), "payload");
        Assert.True(Env.Run(() => biller.results.Count > before));
        // Returns null when the server created no order, as when /order_id fails.
        return Env.server.orders.Count > orders ? Env.server.orders.Last().id : null;
    }

    [Fact]
    public void InTouchStoreRetrievesPaysAndAnswersEachResult()
    {
        Env.Fed();
        var store = new InTouchStoreImpl();
        var biller = new Biller();
        store.Initialize(biller);
        // Only "gold" has details here, so retrieving "gold" and "none" yields a single product.
        inTouch.instance.skuDetails = new List<inTouch.SkuDetail> {
            new inTouch.SkuDetail { productId = "gold", price = "$0.99", title = "Gold", description = "Some gold", price_currency_code = "USD", price_ammount = 0.99 } };
        store.RetrieveProducts(Products("gold", "none"));
        var gold = biller.products.Single();
        // The double price amount 0.99 comes out as the decimal 0.99m.
        Assert.Equal(new object[] { "gold", "$0.99", "Gold", "Some gold", "USD", 0.99m },
            new object[] { gold.storeSpecificId, gold.metadata.localizedPriceString, gold.metadata.localizedTitle, gold.metadata.localizedDescription, gold.metadata.isoCurrencyCode, gold.metadata.localizedPrice });

        // With no pay result set, the purchase answers DuplicateTransaction. start_purchase is
        // tracked with an empty order id because no order exists yet at that point.
        string order = Purchase(store, biller, "gold");
        Assert.Equal("DuplicateTransaction gold", biller.results.Last());
        Assert.EndsWith("/notify/InTouch", inTouch.instance.payments.Last().notifyUrl);
        Assert.True(Env.Run(() => Tracked("start_purchase", "") && Tracked("order_created", order) && Tracked("order_error", order)));

        inTouch.instance.nextPayResult = inTouch.PayResult.Success;
        order = Purchase(store, biller, "gold");
        // The order id is used as both the receipt and the transaction id.
        Assert.Equal("ok gold " + order + " " + order, biller.results.Last());
        Assert.True(Env.Run(() => Tracked("order_paid", order)));
        Assert.Contains(Env.server.logs, l => l.Contains("\"streamId\":\"stream-" + order + "\""));

        inTouch.instance.nextPayResult = inTouch.PayResult.UserCancelled;
        order = Purchase(store, biller, "gold");
        Assert.Equal("UserCancelled gold", biller.results.Last());
        // A user cancel also cancels the order on the server.
        Assert.True(Env.server.orders.Last().cancelled);

        inTouch.instance.nextPayResult = inTouch.PayResult.ProductUnavailable;
        Purchase(store, biller, "gold");
        Assert.Equal("ProductUnavailable gold", biller.results.Last());

        // An unparseable notify URL still leaves a created order, but the purchase is refused as
        // DuplicateTransaction.
        Env.server.notifyUrl = "not a url";
        Assert.NotNull(Purchase(store, biller, "gold"));
        Assert.Equal("DuplicateTransaction gold", biller.results.Last());
        Env.server.notifyUrl = null;
        // When the order request itself fails, no order is made and the same reason is answered.
        Env.server.fail = req => req.path == "/order_id" ? 500 : 0;
        Assert.Null(Purchase(store, biller, "gold"));
        Assert.Equal("DuplicateTransaction gold", biller.results.Last());
        Env.server.fail = null;
    }

    [Fact]
    public void CnStorePaysThroughTheSubStoreOfThePayChannel()
    {
        Env.Fed();
        var module = PurchasingModule.Instance();
        module.Configure();
        var store = module.stores["CNStore"];
        var biller = new Biller();
        store.Initialize(biller);
        // price_amount arrives as the string "6" and is read as the number 6.
        ChannelSdkUnity.Sdk.products["gem"] = "{\"price\":\"¥6\",\"title\":\"Gem\",\"description\":\"A gem\",\"price_currency_code\":\"CNY\",\"price_amount\":\"6\"}";
        store.RetrieveProducts(Products("gem", "none"));
        Assert.Equal("¥6 Gem CNY 6", string.Join(" ", biller.products.Select(p => p.metadata.localizedPriceString + " " + p.metadata.localizedTitle + " " + p.metadata.isoCurrencyCode + " " + p.metadata.localizedPrice)));

        // Each setter maps 0 to the result the next purchase reports as success and 1 to the one
        // it reports as cancelled. For the channel SDK these are the raw codes 0 and -2.
        var channels = new Dictionary<string, Action<int>> {
            { "SubStore_Wechat", r => Wechat.instance.nextPayResult = (Wechat.PayResult)r },
            { "SubStore_AliPay", r => AliPay.instance.nextPayResult = (AliPay.PayResult)r },
            { "SubStore_Channel", r => ChannelSdkUnity.Sdk.nextPayResult = new[] { 0, -2 }[r] },
        };
        try
        {
            foreach (var channel in channels)
            {
                Env.Meta("velrerex.iap.pay_channel", channel.Key);
                // The first purchase on each channel runs before any result is set and is
                // declined.
                string order = Purchase(store, biller, "gem");
                Assert.Equal("PaymentDeclined gem", biller.results.Last());
                channel.Value(0);
                order = Purchase(store, biller, "gem");
                Assert.Equal("ok gem " + order + " " + order, biller.results.Last());
                channel.Value(1);
                order = Purchase(store, biller, "gem");
                Assert.Equal("UserCancelled gem", biller.results.Last());
                Assert.True(Env.server.orders.Last().cancelled);
            }
            // Each of the Wechat and AliPay classes took three orders, one for each purchase made
            // while its channel was selected.
            Assert.Equal(3, Wechat.instance.orders.Count);
            Assert.Equal(3, AliPay.instance.orders.Count);
            // The channel SDK's pay call carries the product id as its second argument.
            Assert.Equal("gem", ChannelSdkUnity.calls.Last(c => c.Key == "pay").Value[1]);
        }
        finally
        {
            // Leaves the pay channel metadata set to the channel SDK once the test is over.
            Env.Meta("velrerex.iap.pay_channel", "SubStore_Channel");
        }
    }
}
