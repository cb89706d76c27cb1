/*
 * Holds a client identity made of four parts and converts it to and from a colon-separated string
 * in the form pid:version:platform:channel.
 */
using common;

namespace federation {
	public class ClientId {
		public ClientId(string pid, string version, Platform platform, string channel) {
			this.pid = pid;
			this.version = version;
			this.platform = platform;
			this.channel = channel;
		}

		public string pid { get; private set; }
		public string version { get; private set; }
		public Platform platform { get; private set; }
		public string channel { get; private set; }

		private string cachedClientIdString;
		/// <summary>
		/// The text is built on the first call and cached. The setters are private, so the cached
		/// text stays in step with the parts.
		/// </summary>
		public override string ToString() {
			if (string.IsNullOrEmpty(cachedClientIdString)) {
				System.Text.StringBuilder clientId = new System.Text.StringBuilder();
				clientId.Append(pid);
				clientId.Append(":");
				clientId.Append(version);
				clientId.Append(":");
				clientId.Append(platform);
				clientId.Append(":");
				clientId.Append(channel);
				cachedClientIdString = clientId.ToString();
			}
			return cachedClientIdString;
		}

		/// <summary>
		/// Splits on every colon, so a part that contains a colon shifts the later fields. Fewer
		/// than four parts throws IndexOutOfRangeException, and any parts after the fourth are
		/// ignored. The third part is converted with ToEnum.
		/// </summary>
		public static ClientId FromString(string clientId) {
			string[] parts = clientId.Split(':');
			return new ClientId(
				pid: parts[0],
				version: parts[1],
				platform: parts[2].ToEnum<Platform>(),
				channel: parts[3]
			);
		}
	} // class ClientId
} // namespace federation
