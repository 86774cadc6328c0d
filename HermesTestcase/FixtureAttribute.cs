using System;

namespace Calranex.Automation.Test.Solution.HermesTestcase
{
	/// <summary>
	/// marks a class of test cases; the server registers it as a feature named FriendlyName.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class FixtureAttribute : Attribute
	{
		public string FriendlyName { get; set; } = "";
		public string Description { get; set; } = "";
	}
}
