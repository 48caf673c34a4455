// Stand-in for Cryptlex's LexActivator package (its licensing server always refuses here).
// A real Windows build references Cryptlex's LexActivator package instead of this project.

namespace Cryptlex
{
    /// <summary>The LexActivator status codes the application reads.</summary>
    public static class LexStatusCodes
    {
        public const int LA_OK = 0;
        public const int LA_FAIL = 1;
        public const int LA_EXPIRED = 20;
        public const int LA_SUSPENDED = 21;
        public const int LA_TRIAL_EXPIRED = 25;
        public const int LA_E_INET = 48;
        public const int LA_E_REVOKED = 53;
        public const int LA_E_LICENSE_KEY = 54;
        public const int LA_E_ACTIVATION_LIMIT = 58;
        public const int LA_E_TRIAL_NOT_ALLOWED = 61;
        public const int LA_E_TRIAL_ACTIVATION_LIMIT = 62;
    }
}
