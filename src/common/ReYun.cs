using UnityEngine;

namespace common
{
    /// <summary>
    /// All report methods below are empty, so calls from game code record nothing.
    /// </summary>
    public class ReYun : SdkInstance<ReYun>
    {
        public bool initialized { get; private set; }

        public override void Init()
        {
            // The branch body is empty: the manifest flag is read but changes no behaviour, and
            // initialized stays false because nothing sets it.
            if (Utils.GetConfigFromManifest("velrerex.debug.reyun") == "1")
            {
            }
        }

        //用户注册上报
        //accountId:用户账号ID，必填
        //accountType:账号类型。范围值：email、手机号、论坛号等，选填
        public void RegisterAccount(string account, string serverId, string accountType, string rolename)
        {
        }

        //用户登录上报
        public void Login(string account, string serverId, int level, string rolename)
        {
        }

        //支付开始上报
        //transactionId 订单流水号
        //paymentType 支付类型
        //currentType 货币类型
        //currentAmount 消费金额
        public void PaymentStart(string transactionId, string paymentType, string currencyType, float currencyAmount, float virtualCoinAmount, string iapName, int iapAmount)
        {
        }

        //支付完成上报
        //transactionId 订单流水号
        //paymentType 支付类型
        //currentType 货币类型
        //currentAmount 消费金额
        //虚拟币金额
        //iapName 物品名称
        //iapAmount 物品数量
        public void PaymentFinish(string transactionId, string paymentType, string currencyType, float currencyAmount, float virtualCoinAmount, string iapName, int iapAmount)
        {
        }
    }
}
