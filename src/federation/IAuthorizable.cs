namespace federation {
	/// <summary>
	/// A backend service that works under the rights of an Auth; Authorize hands it the Auth and
	/// registers its scope there.
	/// </summary>
	public interface IAuthorizable {
		void Authorize(Auth auth);
	}

	public enum UserType {
		Anonymous,
	}
}
