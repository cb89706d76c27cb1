// Shared part of the Wechat Pay and AliPay SDK stand-ins. No payment service is reached: a payment
// answers unpaid (Failed) unless a test's own call sets the next result.
using System;
using System.Collections.Generic;

namespace common
{
    public class PaySdk<T> : InstanceTemplate<T> where T : PaySdk<T>
    {
        public enum PayResult
        {
            Success,
            Cancelled,
            Failed
        }

        /// <summary>Set by a test for the next payment only.</summary>
        internal PayResult nextPayResult = PayResult.Failed;

        /// <summary>The order ids paid for, in order.</summary>
        public readonly List<string> orders = new List<string>();

        public void Pay(string orderId, string description, float price, Action<PayResult, string> complete)
        {
            orders.Add(orderId);
            var result = nextPayResult;
            nextPayResult = PayResult.Failed;
            complete(result, result == PayResult.Failed ? "unpaid" : result.ToString());
        }
    }
}
