namespace SignalStudio.Tests
{
	using Xunit;

	// The rules behind Instrument.CheckInstalledLicensesReadyorNot: the licence expressions of the
	// DPD, ET and realtime features evaluated against what a signal generator reports as installed.
	public class LicenseCheckerTests
	{
		private const string RealtimeLicense = "N7614EMBC|N7614EMBC-TRL|(N7614B-3??&&N7614EMIC)|N7614B-TRL|(N7614B-3??&-G??)";

		[Fact]
		public void CheckRefusesWhenNoLicenseOfTheExpressionIsInstalled()
		{
			var checker = new LicenseChecker("", "");
			// Only options of the generator are installed, none named in the expression.
			checker.InstalledExternalLicenses = "N5182B-656,N5182B-1EA";

			Assert.False(checker.Check("N7699A-D##", RealtimeLicense));
		}

		[Fact]
		public void CheckAcceptsAWildcardLicenseWithItsSharedModelNumber()
		{
			// "-G??" takes its model number from the node before it: N7614B-G01.
			var checker = new LicenseChecker("N7614B-3FP,N7614B-G01", "");

			Assert.True(checker.Check("N7699A-D##", RealtimeLicense));
			// The shared model number must match: N7614C-G01 does not pair with N7614B-3FP.
			Assert.False(new LicenseChecker("N7614B-3FP,N7614C-G01", "").Check("N7699A-D##", RealtimeLicense));
		}

		[Fact]
		public void SubscriptionListKeepsTheNewestVersionOfEachModel()
		{
			// model in the second field, version in the fourth
			var list = "LICENSE  N7614EMBC  SUBSCRIPTION  1.00  2027\r\n"
				+ "LICENSE  N7614EMBC  SUBSCRIPTION  2.50  2027\r\n";

			var subscriptions = LicenseChecker.ParseSubscription(list);

			// Version 2.50 is kept as 250 in hundredths, and the newer of the two lines wins.
			Assert.Equal(250, subscriptions["N7614EMBC"]);
			// "N7614EMBC:200" needs at least version 2.00, so 2.50 passes and 3.00 fails.
			Assert.True(new LicenseChecker("", list).Check(null, "N7614EMBC:200"));
			Assert.False(new LicenseChecker("", list).Check(null, "N7614EMBC:300"));
		}
	}
}
