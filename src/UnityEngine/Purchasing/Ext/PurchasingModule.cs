using UnityEngine;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing.Ext
{
	public class PurchasingModule : AbstractPurchasingModule
	{
		private static PurchasingModule instance_;

		public PurchasingModule()
		{
		}

		public static PurchasingModule Instance()
		{
			if (PurchasingModule.instance_ == null)
			{
				PurchasingModule.instance_ = new PurchasingModule();
			}
			return PurchasingModule.instance_;
		}

		public override void Configure()
		{
			CNStoreImpl.RegisterSubStore("SubStore_AliPay", new AliPayStoreImpl());
			CNStoreImpl.RegisterSubStore("SubStore_Wechat", new WechatStoreImpl());
			CNStoreImpl.RegisterSubStore("SubStore_Channel", new ExtChannelStoreImpl());
			base.RegisterStore("CNStore", new CNStoreImpl());
		}
	}
}
