/*
 * gives the test host three cases: 1 passes, 2 fails and 3 passes after two seconds.
 */
using System;
using System.Threading;
using Calranex.Automation.Test.Solution.HermesTestcase;

namespace SampleTests
{
	/// <summary>
	/// an example feature: test case 1 passes, 2 fails, 3 passes after two seconds.
	/// </summary>
	[Fixture(FriendlyName = "Sample", Description = "the cases that the console's sim assigns")]
	public class SampleFixture
	{
		[TestCase(TestCaseId = "1", Author = "hermes", Description = "parses a number")]
		public void Parse()
		{
			if(int.Parse("42") != 42)
			{
				throw new Exception("42 is not parsed");
			}
		}
		[TestCase(TestCaseId = "2", Author = "hermes", Description = "fails on purpose")]
		public void Fail()
		{
			// the exception reaches HermesClient's Run wrapped in a TargetInvocationException,
			// which it answers as fail.
			throw new Exception("this case fails on purpose");
		}
		[TestCase(TestCaseId = "3", Author = "hermes", Description = "takes two seconds")]
		public void Wait()
		{
			// the sleep keeps case 3 running long enough for a stop to arrive while it runs.
			Thread.Sleep(2000);
		}
	}
}
