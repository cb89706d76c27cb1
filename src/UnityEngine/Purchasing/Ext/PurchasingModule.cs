/*
 * Registers the Alipay, Wechat and external-channel sub-stores with CNStoreImpl, then registers
 * CNStoreImpl as the "CNStore" store; Instance hands out one lazily created shared module.
 */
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

		/// <summary>
		/// Creates the module on the first call and returns that same object afterward.
		/// </summary>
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
			CNStoreImpl.RegisterSubStore(AliPayStoreImpl.name, new AliPayStoreImpl());
			CNStoreImpl.RegisterSubStore(WechatStoreImpl.name, new WechatStoreImpl());
			CNStoreImpl.RegisterSubStore(ExtChannelStoreImpl.name, new ExtChannelStoreImpl());
			base.RegisterStore("CNStore", new CNStoreImpl());
		}
	}
}
