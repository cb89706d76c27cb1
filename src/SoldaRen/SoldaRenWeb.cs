/*
 * Builds signed query strings for web requests: parameters are sorted by key, joined as key=value
 * pairs with '&', signed with HMAC-SHA1 for login and pay or with MD5 for funnel data, and the
 * result is added as "sign" before the set is serialized again. GenerateFinalParameters drives
 * this, adding keys to the caller's dictionary, so one that already holds "appid" or "sign" makes
 * Dictionary.Add throw.
 */
using System;
using System.Collections.Generic;
using common;
using System.Text;
using System.Security.Cryptography;
using federation;
using UnityEngine;
namespace SoldaRen
{
	public class SoldaRenWeb
	{
		public enum Funciton
		{
			LOGIN,
			FunnelData,
			Pay
		}

	    /// <summary>
	    /// Picks one of two app ids from the store channel id in the manifest, re-read on every
	    /// access.
	    /// </summary>
	    private string appId
        {
            get
            {
        		string channelId = common.Utils.GetConfigFromManifest("velrerex.appstorechannel.id");		
				return channelId == "soldaren_yijie"? "100024" : "10004";
            }
        }
		
		private string appIdForFunnel = "10004";

		public bool IsSoldaRenEnvGold
		{
			get
			{
				// True for every environment value except "beta".
				return BuildEnv.soldaRenEnv != "beta";
			}
		}
		
		private string appkey = "YOUR_APP_KEY";
		
		/// <summary>
		/// Formats one byte as two lowercase hex digits, e.g. 10 becomes "0a".
		/// </summary>
		static Converter<byte, string> ut = ( byte b) => 
		{
			return b.ToString("x2");
		};
		
		/// <summary>
		/// Bubble sort of keys in ascending string.Compare order, swapping values alongside so each
		/// value stays paired with its key.
		/// </summary>
		private void Sort(ref string[] keys,ref object[] values)
		{
			for(int i =1;i< keys.Length;i++)
			{
				for(int j=0;j<= keys.Length -1-i;j++)
				{
					if(string.Compare(keys[j],keys[j+1])>0)
					{
						string x = keys[j];
						keys[j] = keys[j+1];
						keys[j+1] = x;
						object y = values[j];
						values[j] = values[j+1];
						values[j+1] = y;
					}
						
				}
			}
		}
		
		
		/// <summary>
		/// Serializes the dictionary as sorted key=value pairs joined by '&amp;', e.g. {b:2, a:1}
		/// gives "a=1&amp;b=2"; values use their ToString, and an empty dictionary gives an empty
		/// string.
		/// </summary>
		private string GenerateSignString(Dictionary<string,object> parameters)
		{
			int index = 0;
			string[] keys = new string[parameters.Count];
			object[] values = new object[parameters.Count];
			
			foreach(KeyValuePair<string,object> dic in parameters)
			{
				keys[index] = dic.Key;
				values[index] = dic.Value;
				index++;
			}
			Sort(ref keys, ref values);
			string final = string.Empty;
			for(int i =0;i< keys.Length;i++)
			{ 
				string tmp = string.Format("{0}={1}", keys[i], values[i]);
				if(i != (keys.Length -1))
				{
					tmp += "&";
				}
				final += tmp;
			}
			
			return final;
		}
		
		
		/// <summary>
		/// Returns the HMAC-SHA1 of the UTF-8 source, keyed with the UTF-8 key, as 40 lowercase hex
		/// characters.
		/// </summary>
		private string HMACSign(string source,string key)
		{
			
			HMACSHA1 hmac = new HMACSHA1();
            hmac.Key = Encoding.UTF8.GetBytes(key);
            var sourcebit = Encoding.UTF8.GetBytes(source);
            var hashbit = hmac.ComputeHash(sourcebit);
			
			
		 	return string.Join("", Array.ConvertAll(hashbit, ut));
			
		}
		
		protected string GenerateFinalParameters(string function,Dictionary<string,object> parameters,Funciton fun)
		{
			string signString = function;
			string content = string.Empty;
			switch(fun)
			{
				case Funciton.LOGIN:
				case Funciton.Pay:
					parameters.Add("appid", appId);
					parameters.Add("sort", 1);
					signString += "&";
					content = GenerateSignString(parameters);
					signString += content;
					signString += ("&" +  appkey);
					// The signed text is function&sortedParams&appkey, and it includes the appid
					// and sort entries just added.
					signString = HMACSign(signString, appkey).ToLower();
					// The signature value is URL-encoded only after signing, so the sign covers
					// its raw form.
					if(fun == Funciton.Pay && parameters.ContainsKey("signature"))
					{
						parameters["signature"] = WebRequest2.UrlEncode((string)parameters["signature"]);
					}
					break;
				case Funciton.FunnelData:
					parameters.Add("appid", appIdForFunnel);
					content = GenerateSignString(parameters);
					// Unlike the login and pay path, no '&' separates the function name from the
					// parameters here.
					signString += content;
					signString += ("&" +  appkey);
					signString = Utils.Md5Sum(signString);
					// Both keys must be present and hold strings, or the lookup or cast throws.
					parameters["dtype"] = WebRequest2.UrlEncode((string)parameters["dtype"]);
					parameters["os"] = WebRequest2.UrlEncode((string)parameters["os"]);
					break;
			}
			
			
			// The final string is sorted again with sign included, so sign sits in key order, not
			// last.
			parameters.Add("sign", signString);
			return GenerateSignString(parameters);
		}
		
	}
	
}
