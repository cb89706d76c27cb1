using System;

namespace playingtest {
	/// <summary>
	/// A class whose public test methods PlayingTest runs; it needs a public parameterless
	/// constructor.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TestFixtureAttribute : Attribute {
	}

	/// <summary>
	/// Runs before the fixture's tests, and again before each test.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class TestFixtureSetUpAttribute : Attribute {
	}

	/// <summary>
	/// Runs after each test that returns.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class TestFixtureTearDownAttribute : Attribute {
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TestAttribute : Attribute {
	}

	/// <summary>
	/// The test passes only when it throws this type of exception, or one derived from it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ExpectedExceptionAttribute : Attribute {
		public Type expectedExceptionType { get; private set; }

		public ExpectedExceptionAttribute(Type expectedExceptionType) {
			this.expectedExceptionType = expectedExceptionType;
		}

		public bool IsExpected(Exception ex) {
			return ex != null && expectedExceptionType.IsInstanceOfType(ex);
		}
	}

	/// <summary>
	/// Thrown when a test's check fails.
	/// </summary>
	public class AssertionException : Exception {
		public AssertionException(string message) : base(message) {
		}
	}
}
