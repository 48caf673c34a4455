// Stand-in for Cryptlex's LexActivator package (its licensing server always refuses here).
// A real Windows build references Cryptlex's LexActivator package instead of this project.

namespace Cryptlex
{
    /// <summary>
    /// The LexActivator calls the application makes. Local calls work; every call that would
    /// reach the licensing server fails with LA_E_INET, and no licence or trial is ever found.
    /// </summary>
    public static class LexActivator
    {
        public enum PermissionFlags : uint
        {
            LA_USER = 1,
        }

        private static string _licenseKey;

        // ── Local calls ──

        public static void SetProductData(string productData) { }

        public static void SetProductId(string productId, PermissionFlags flags) { }

        /// <summary>Keeps the key in memory for the next activation.</summary>
        public static void SetLicenseKey(string licenseKey) => _licenseKey = licenseKey;

        public static string GetLicenseKey() =>
            _licenseKey ?? throw new LexActivatorException(LexStatusCodes.LA_FAIL);

        // ── Verification: no licence and no trial on this machine ──

        public static int IsLicenseGenuine() => LexStatusCodes.LA_FAIL;

        public static int IsTrialGenuine() => LexStatusCodes.LA_FAIL;

        public static string GetLicenseUserEmail() => throw NoLicence();

        public static uint GetLicenseExpiryDate() => throw NoLicence();

        public static string GetLicenseMetadata(string key) => throw NoLicence();

        public static uint GetTrialExpiryDate() => throw NoLicence();

        // ── Server calls: no connection ──

        public static int ActivateLicense() => throw NoConnection();

        public static int ActivateTrial() => throw NoConnection();

        public static int DeactivateLicense() => throw NoConnection();

        private static LexActivatorException NoLicence() => new LexActivatorException(LexStatusCodes.LA_FAIL);

        private static LexActivatorException NoConnection() => new LexActivatorException(LexStatusCodes.LA_E_INET);
    }
}
