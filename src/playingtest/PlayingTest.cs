/*
 * Finds fixture classes in the two game assemblies by reflection, runs their marked methods
 * through one Context per fixture, then logs a pass/fail summary. Each Context creates one fixture
 * instance, runs the first setup method once, then runs setup, test and teardown for each test. A
 * test passes if it completes, or if it throws an exception that its ExpectedException attributes
 * accept.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace playingtest {
	public class PlayingTest : MonoBehaviour {
		
		void Start () {
			// Only public instance methods of types marked directly as fixtures are collected, those
			// they inherit under the fixture itself, and a fixture with no marked methods gets no Context.
			var contextList = Assembly.Load("Assembly-CSharp").GetTypes().
				Union(
					Assembly.Load("Assembly-CSharp-firstpass").GetTypes()
				).
				Where(t=>t.GetCustomAttributes(typeof(TestFixtureAttribute), false).Length > 0).
				SelectMany(t=>t.GetMethods(BindingFlags.Instance | BindingFlags.Public)).
				Where(m=>m.GetCustomAttributes(typeof(TestFixtureSetUpAttribute), false).Length > 0 ||
				         m.GetCustomAttributes(typeof(TestFixtureTearDownAttribute), false).Length > 0 ||
				        m.GetCustomAttributes(typeof(TestAttribute), false).Length > 0).
				GroupBy(m=>m.ReflectedType).ToDictionary(grp=>grp.Key,grp=>grp.ToList()).
				Select(kv=>new Context(kv.Key,kv.Value)).ToArray();
			foreach(var context in contextList)
				context.Run();
			var passedCount = contextList.Sum(context=>context.passedCount);
			var testCount = contextList.Sum(context=>context.testCount);
			if(passedCount < testCount)
			{
				var result	= new System.Text.StringBuilder();
				// If 3 of 5 pass, the header reads "PlayingTest 3/5 Passed:", followed by the
				// message and stack trace of each recorded exception, each after a --- line.
				result.AppendFormat("PlayingTest {0}/{1} Passed:\n",passedCount,testCount);
				var failTests = contextList.SelectMany(context=>context.failedTests);
				foreach(var exc in failTests)
				{
					result.AppendLine("---");
					result.AppendLine(exc.Message);
					result.AppendLine(exc.StackTrace);
				}
				Debug.LogError(result.ToString());
			}
			else
			{
				Debug.Log("PlayingTest ALL PASSED!");
			}
		}
		
		/// <summary>
		/// failedTests and passedCount are only set by Run, so they must not be read before Run has
		/// been called.
		/// </summary>
		class Context
		{
			System.Type targetType;
			List<MethodInfo> testMethods;
			
			public Context(System.Type targetType,List<MethodInfo> testMethods)
			{
				this.targetType = targetType;
				this.testMethods = testMethods;
			}
			
			public List<System.Exception>	failedTests{get;private set;}
			public int testCount
			{
				get{
					if(testMethods != null)
						return testMethods.Count(m=>m.GetCustomAttributes(typeof(TestAttribute), false).Length > 0);
					return 0;
				}
			}
			
			public int passedCount{get;private set;}
			
			public void Run()
			{
				failedTests = new List<System.Exception>();
				passedCount = 0;
				// The fixture needs a public parameterless constructor, and this single instance
				// serves every test, so state left by one test is visible to the next.
				var testObj = System.Activator.CreateInstance(targetType);
				var setUpTests = testMethods.Where(m=>m.GetCustomAttributes(typeof(TestFixtureSetUpAttribute), false).Length > 0).ToArray();
				MethodInfo setup = null;
				if(setUpTests.Length > 0)
				{
					setup = setUpTests[0];
					try{
						setup.Invoke(testObj,null);
						
					}
					catch(System.Exception ex)
					{
						failedTests.Add(new System.Exception("Failed in SetUp",ex));
						// A failing first setup ends the run before any test executes, so
						// passedCount stays 0 while testCount still counts every test.
						return;
					}
				}
				
				var tearDownTests = testMethods.Where(m=>m.GetCustomAttributes(typeof(TestFixtureTearDownAttribute), false).Length > 0).ToArray();
				MethodInfo tearDown = null;
				if(tearDownTests.Length > 0)
				{
					tearDown = tearDownTests[0];
				}
				
				var normalTests = testMethods.Where(m=>m.GetCustomAttributes(typeof(TestAttribute), false).Length > 0);
				
				
				foreach( var test in normalTests)
				{
					var expectedHandler = test.GetCustomAttributes(typeof(ExpectedExceptionAttribute), false);
					try{
						{
							try{
								// Setup runs again before each test, so with a setup method it
								// runs one more time than there are tests.
								if(setup != null)
									setup.Invoke(testObj,null);
							}
							catch(System.Exception ex)
							{
								// Invoke wraps a thrown exception in TargetInvocationException, so
								// its inner exception is the one setup itself threw.
								throw new System.Exception("Failed to SetUp",ex.InnerException);
							}
						}
						
						test.Invoke(testObj,null);
						
						{
							try{
								// Teardown is only reached when both setup and the test finish
								// without throwing.
								if(tearDown != null)
									tearDown.Invoke(testObj,null);
							}
							catch(System.Exception ex)
							{
								throw new System.Exception("Failed to TearDown",ex.InnerException);
							}
						}
						
						
						
						if(expectedHandler.Length > 0)
						{
							var sb = new System.Text.StringBuilder();
							sb.Append("Expected exception ");
							for(var i = 0;i < expectedHandler.Length;i++) {
								var t = ((ExpectedExceptionAttribute)expectedHandler[i]).expectedExceptionType;
								sb.Append( t.ToString() );
								if(i < expectedHandler.Length - 1) {
									sb.Append(", ");
								}
								else {
									sb.Append(".");
								}
							}
							// Reaching this point means a declared exception never came; with
							// types A and B declared, the message reads "Expected exception A, B."
							throw new System.Exception("NoExpectedExceptionFound",new AssertionException(sb.ToString()));
						}
						
						++passedCount;
					}
					catch(System.Exception ex)
					{
						bool succeeded = false;
						if(expectedHandler.Length > 0)
						{
							foreach(ExpectedExceptionAttribute exceptedExc in expectedHandler)
							{
								// The inner exception is checked here, which for a wrapped or
								// Invoke failure is the exception the invoked setup, test or
								// teardown method threw.
								if(exceptedExc.IsExpected(ex.InnerException))
								{
									++passedCount;
									succeeded = true;
									break;
								}
							}
						}
						// The recorded exception is the cause, not the reflection or setup
						// wrapper; one thrown by the call itself has no cause and is recorded as is.
						if(!succeeded)
							failedTests.Add(ex.InnerException ?? ex);
					}
				}
			}
		}
		
	}
}
