/*
 * Extension helpers that turn numbers into display strings: English ordinals, currency amounts and
 * shortened big numbers. The static constructor maps each ISO currency code to one specific
 * culture whose region uses it, so FormatCurrency can apply that culture's currency format. Codes
 * without a culture fall back to a two-entry symbol table, or to the code itself.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace common
{
	/// <summary>
	/// string format extension, like ordinal number, currency
	/// </summary>
	public static class StringFormat
	{
		// build this for use of currency()
		private static readonly Dictionary<string, CultureInfo> ISOCurrenciesToACultureMap;

		/// <summary>
		/// Used only when no culture is found for a currency code.
		/// </summary>
		private static readonly Dictionary<string, string> currencySymbolMap;

		private class MyCulture {
			public CultureInfo c;
			public string symbol;
			public MyCulture(CultureInfo c_, string symbol_) {
				c = c_;
				symbol = symbol_;
			}
		}

		static StringFormat() {

			// Neutral cultures are skipped. Cultures whose RegionInfo constructor throws become
			// null and are filtered out. GroupBy with First keeps one culture per code, and keys
			// ignore case, so "usd" matches.
			ISOCurrenciesToACultureMap = CultureInfo.GetCultures(CultureTypes.AllCultures)
				.Where(c => !c.IsNeutralCulture)
					.Select(c => {
							try {
								return new MyCulture(c, new RegionInfo(c.LCID).ISOCurrencySymbol);
							} catch {}
							return null;
						})
						.Where(x => x != null)
						.GroupBy(x => x.symbol)
						.ToDictionary(g => g.Key, g => g.First().c, StringComparer.OrdinalIgnoreCase);

			currencySymbolMap = new Dictionary<string, string>();
			currencySymbolMap.Add("CNY", "￥");
			currencySymbolMap.Add("USD", "$");
		}

		public static string ToOrdinalString(this int num) {
			// Zero and negative values are returned plainly, because casting a negative value to
			// ulong would wrap it.
			if (num <= 0) return num.ToString();
			return ToOrdinalString((ulong)num);
		}
		public static string ToOrdinalString(this uint num) {
			return ToOrdinalString((ulong)num);
		}
		public static string ToOrdinalString(this long num) {
			if (num <= 0) return num.ToString();
			return ToOrdinalString((ulong)num);
		}
		public static string ToOrdinalString(this ulong num) {
			// The 11 to 13 check comes first: 112 gives "112th", while 102 gives "102nd" and 21
			// gives "21st".
			switch(num % 100) {
				case 11:
				case 12:
				case 13:
					return num + "th";												
			}
			switch(num % 10) {				
				case 1:
					return num + "st";
				case 2:
					return num + "nd";
				case 3:
					return num + "rd";
			}			
			return num + "th";
		}

		/// <summary>
		/// format to {currencySymbol} {amount}
		/// </summary>
		public static string FormatCurrency(this decimal amount, string currencyCode) {
			if (ISOCurrenciesToACultureMap != null) {
				CultureInfo culture;
				if (ISOCurrenciesToACultureMap.TryGetValue(currencyCode, out culture)) {
					if (culture != null) {
						// The C format applies that culture's symbol, symbol placement, separators
						// and decimal count.
						return string.Format(culture, "{0:C}", amount);
					}
				}
			}
			string symbol;
			if (!currencySymbolMap.TryGetValue(currencyCode, out symbol)) {
				symbol = currencyCode;
			}
			// The fallback uses the current culture: 12.5 with "USD" gives "$ 12.50", and with an
			// unknown "XYZ" it gives "XYZ 12.50".
			return string.Format("{0} {1:0.00}", symbol, amount);
		}
		/// <summary>
		/// get short string presentation of big number
		/// 
		/// such as: 1000000 = 1M
		/// </summary>
		/// <param name="number">Number.</param>
        public static string BigNumberFormat(long number)
        {
			// Values below 10000, negatives included, are returned unchanged, so 9999 stays "9999"
			// even though the string overload would give "9.999K".
			if (number < 10000)
			{
				return number.ToString ();
			}

			return BigNumberFormat (number.ToString ());

		}
        /// <summary>
        //支持超过10亿的K,M,B表示
        /// </summary>
        /// <param name="number">Number.</param>
		public static string BigNumberFormat (string number)
		{
            // Only plain digit strings are shortened; signs, separators or spaces make the input
            // come back unchanged.
            Regex regRule = new Regex(@"^\d+$");
            Match result = regRule.Match(number);

			//match the number regular
            if (!result.Success)
            {
				return number;
            }

			//length is small than or equal to 3
            if (number.Length <= 3)
            {
				return number;
            }
            var str = "B";
            var needCut = 9;

            // Four to six digits use K, seven to nine use M, and ten to twelve use B.
            if (number.Length <= 9)
            {
                str = "M";
                needCut = 6;
            }
            if (number.Length <= 6)
            {
                str = "K";
                needCut = 3;
            }
			//up to 12 digits
            if (number.Length <= 12)
            {
                string low = number.Substring(0, number.Length - needCut);
                char[] hight = number.Substring(number.Length - needCut).ToCharArray();
                bool hasDecimals = false;

                // Checks the leading digits after the cut. If any is nonzero, decimals
                // are appended until the result has 5 chars, truncating without rounding. For
                // example, 1234567 gives "1.234M", 1000000 gives "1M", 123456 gives "123.4K",
                // 1999999 gives "1.999M".
                for (int i = 0; i < (4 - low.Length); ++i)
                {
                    if (hight[i] != '0')
                    {
                        hasDecimals = true;
                        break;
                    }
                }
                // Trailing zeros are kept once decimals are added: 1200000 gives "1.200M". The cut
                // part always has at least three digits, which is enough to fill five characters.
                if (hasDecimals)
                {
                    low = low + ".";
                    for (int i = 0; low.Length < 5; ++i)
                    {
                        low = low + hight[i];
                    }
                }
                
                return low + str;
            }

            // Past twelve digits, everything above the billions stays whole: 1234567890123 gives
            // "1234B".
            return number.Substring(0, number.Length - 9) + "B";
        }
	}
}
