// Stand-in for the InTouch billing SDK. No payment service is reached: SKU details are the ones a
// test gives, and a payment answers unpaid (Error) unless a test's own call sets the next result.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

// Only the tests may set the billing stand-ins' next results (here and in PaySdk).
[assembly: InternalsVisibleTo("Tests")]

namespace common
{
    public class inTouch : InstanceTemplate<inTouch>
    {
        public enum PayResult
        {
            Success,
            UserCancelled,
            ProductUnavailable,
            Error
        }

        public class SkuDetail
        {
            public string productId;
            public string price;
            public string title;
            public string description;
            public string price_currency_code;
            public double price_ammount;
        }

        public class Payment
        {
            public Payment(string orderId, string productId, string notifyUrl, string developerPayload)
            {
                this.orderId = orderId;
                this.productId = productId;
                this.notifyUrl = notifyUrl;
                this.developerPayload = developerPayload;
            }

            public readonly string orderId, productId, notifyUrl, developerPayload;
        }

        public class PayResultDetail
        {
            public string consumeStreamId;
            public string payChannel;
            public bool isTest;
            public string userInTouchId;
            public int internalErrorCode;
        }

        /// <summary>Set by a test: the SKU details the store has; null until then.</summary>
        public List<SkuDetail> skuDetails;

        /// <summary>Set by a test for the next payment only.</summary>
        internal PayResult nextPayResult = PayResult.Error;

        /// <summary>The payments asked for, in order.</summary>
        public readonly List<Payment> payments = new List<Payment>();

        public void GetSkuDetails(Action<List<SkuDetail>> complete)
        {
            complete(skuDetails);
        }

        public void Pay(Payment payment, Action<PayResult, PayResultDetail> complete)
        {
            payments.Add(payment);
            var result = nextPayResult;
            nextPayResult = PayResult.Error;
            var detail = new PayResultDetail { payChannel = "standin", isTest = true };
            if (result == PayResult.Success) detail.consumeStreamId = "stream-" + payment.orderId;
            if (result == PayResult.Error) detail.internalErrorCode = -1;
            complete(result, detail);
        }
    }
}
