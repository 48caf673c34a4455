using CombinedPrintScheduler.Licensing;
using CombinedPrintScheduler.Properties;
using Cryptlex;
using Xunit;

namespace CombinedPrintScheduler.Tests
{
    /// <summary>
    /// LicenseService as the app calls it, over the LexActivator stand-in that always refuses.
    /// LexActivator's state is static, so every test initialises first and holds whatever
    /// order the tests run in (a stored key only adds a refused activation).
    /// </summary>
    public class LicenseServiceTests
    {
        public LicenseServiceTests()
        {
            Assert.Null(LicenseService.Initialize());
        }

        [Fact]
        public void FirstRun_IsNotActivated_WithoutMessage()
        {
            var status = LicenseService.GetOrActivateStatus();

            Assert.Equal(LicenseService.LicenseState.NotActivated, status.State);
            Assert.Null(status.Message);
            Assert.False(status.CanRun);
        }

        [Fact]
        public void ActivateWithKey_IsRefused_AndStoredKeyStillCannotRun()
        {
            Assert.Equal(Resources.License_NoInternet, LicenseService.ActivateWithKey("ABCD-1234"));

            var status = LicenseService.GetOrActivateStatus();

            Assert.Equal(LicenseService.LicenseState.NotActivated, status.State);
            Assert.False(status.CanRun);
        }

        [Fact]
        public void StartTrial_IsRefused_WithNoInternet()
        {
            Assert.Equal(Resources.License_TrialNoInternet, LicenseService.StartTrial());
        }

        [Fact]
        public void Deactivate_ReportsTheErrorCode()
        {
            Assert.Equal(
                string.Format(Resources.License_DeactivateError, LexStatusCodes.LA_E_INET),
                LicenseService.Deactivate());
        }
    }
}
