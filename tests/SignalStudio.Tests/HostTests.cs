/*
 * Runs the host shell twice on the test output folder: one saves the chosen application to a
 * temporary JSON file, a new one recalls that file.
 */
namespace SignalStudio.Tests
{
	using System;
	using System.IO;
	using Xunit;

	public class HostTests
	{
		[Fact]
		public void TheShellComposesTheApplicationsAndSavesAndRecallsThem()
		{
			var file = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid() + ".json");
			var shell = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			shell.Run(new[] { "--app", "Test", "--save", file });
			var saved = File.ReadAllText(file);

			var recalling = new Host.Shell(AppDomain.CurrentDomain.BaseDirectory);
			recalling.Run(new[] { "--app", "TestApplication", "--recall", file });
			// Deleted before the asserts, so a failed assert leaves no file.
			File.Delete(file);

			Assert.Contains(shell.Manager.Applications, x => x is TestApplication);
			Assert.Contains("SignalStudio.Tests.TestApplication", saved);
			Assert.True(recalling.Application.Selected);
		}
	}
}
