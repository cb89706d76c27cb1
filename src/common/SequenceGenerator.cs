/*
 * Hands out increasing uint values that start at 0 and are shared by the whole process; the lock
 * keeps concurrent callers from getting the same number.
 */
using System.Security.Cryptography;

namespace common {
	public class SequenceGenerator {

		private static object uintGeneratorLock = new object();
		private static uint uintGenerator = 0;

		public static uint GetNextUintInSequence() {
			lock (uintGeneratorLock) {
				var num = uintGenerator;
				uintGenerator++;
				return num;
			}
		}
	}
}
