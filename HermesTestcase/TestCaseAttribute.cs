using System;

namespace Calranex.Automation.Test.Solution.HermesTestcase
{
	/// <summary>
	/// marks a method of a fixture as the test case whose id is TestCaseId.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class TestCaseAttribute : Attribute
	{
		public string TestCaseId { get; set; } = "";
		public string Author { get; set; } = "";
		public string Description { get; set; } = "";
	}
}
