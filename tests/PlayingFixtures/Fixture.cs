/*
 * Fixtures that ScriptsTests loads from a separately built Assembly-CSharp and runs through
 * playingtest.PlayingTest. Every method appends to the static calls list, so the caller can count
 * setups, teardowns and tests. The static failing flag switches Fails and MissesExpected between
 * failing and passing. BaseFixture's test runs only through DerivedFixture.
 */
using System;
using System.Collections.Generic;

namespace playingtest
{
    [TestFixture]
    public class SampleFixture
    {
        public static bool failing = true;
        public static readonly List<string> calls = new List<string>();

        [TestFixtureSetUp]
        public void SetUp() { calls.Add("setup"); }

        [TestFixtureTearDown]
        public void TearDown() { calls.Add("teardown"); }

        [Test]
        public void Passes() { calls.Add("passes"); }

        [Test, ExpectedException(typeof(InvalidOperationException))]
        public void ThrowsExpected() { calls.Add("throws"); throw new InvalidOperationException(); }

        [Test, ExpectedException(typeof(InvalidOperationException))]
        public void MissesExpected() { calls.Add("misses"); if (!failing) throw new InvalidOperationException(); }

        [Test]
        public void Fails() { calls.Add("fails"); if (failing) throw new AssertionException("fails on purpose"); }
    }

    public abstract class BaseFixture
    {
        [Test]
        public void Inherited() { SampleFixture.calls.Add("inherited"); }
    }

    [TestFixture]
    public class DerivedFixture : BaseFixture
    {
    }
}
