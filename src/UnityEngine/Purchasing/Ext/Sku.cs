namespace UnityEngine.Purchasing.Ext
{
	/// <summary>
	/// A product as the CN store sells it: its id and the details shown and paid for.
	/// </summary>
	public class Sku
	{
		public string storeSpecificId;
		public string priceString;
		public string title;
		public string description;
		public string currencyCode;
		public float localizedPrice;
		public string orderDescription;
	}
}
