/*
 * Marks a static method with FloatingDebug's Item attribute under Utils and OrdinalStr.
 */
using UnityEngine;

namespace common
{
	using FloatingDebug;

	internal static class StringFormatTest
	{
		[Item ("Utils", "OrdinalStr")]
		static void ToOrdinalString ()
		{
		}
	}
}
