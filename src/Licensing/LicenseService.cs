using System;
using Cryptlex;

namespace CombinedPrintScheduler.Licensing
{
    /// <summary>
    /// The application's licence check over Cryptlex LexActivator: initialisation, status,
    /// key activation, trial start and deactivation. Every member returns a result the UI can
    /// show; LexActivator error codes are turned into localized messages here.
    /// </summary>
    public static class LicenseService
    {
        // ── Product configuration ──

        // Product data and id come from the vendor's Cryptlex dashboard (Product.dat and product page).
        private const string ProductData = "";
        private const string ProductId   = "";

        /// <summary>Licence metadata key whose value "true" enables the AutoCAD tab.</summary>
        private const string AutoCadMetadataKey = "autocad_enabled";

        /// <summary>Licence metadata key whose value "true" enables the Revit tab.</summary>
        private const string RevitMetadataKey = "revit_enabled";

        // ── Types ──

        /// <summary>Where the licence check stands.</summary>
        public enum LicenseState
        {
            NotActivated,
            Trial,
            TrialExpired,
            Active,
            Error,
        }

        /// <summary>The result of a licence check, as the windows display it.</summary>
        public class LicenseStatus
        {
            public LicenseState State { get; set; }

            /// <summary>Text for the user; null where there is nothing to say.</summary>
            public string? Message { get; set; }

            /// <summary>True for an active licence or a running trial.</summary>
            public bool CanRun => State == LicenseState.Active || State == LicenseState.Trial;

            /// <summary>The licence enables AutoCAD export (licence metadata).</summary>
            public bool IsAutoCADEnabled { get; set; }

            /// <summary>The licence enables Revit export (licence metadata).</summary>
            public bool IsRevitEnabled { get; set; }

            /// <summary>Days left in the trial.</summary>
            public int DaysRemaining { get; set; }

            /// <summary>End of the trial, or the date it ended.</summary>
            public DateTime? ExpiryDate { get; set; }
        }

        // ── Initialisation ──

        /// <summary>
        /// Hands LexActivator the product data and id. Must run once before any other member.
        /// </summary>
        /// <returns>Null when accepted, otherwise the message to show.</returns>
        public static string? Initialize()
        {
            try
            {
                LexActivator.SetProductData(ProductData);
                LexActivator.SetProductId(ProductId, LexActivator.PermissionFlags.LA_USER);
                return null;
            }
            catch (LexActivatorException ex)
            {
                return string.Format(Properties.Resources.License_InitError, ex.Code);
            }
        }

        // ── Status ──

        /// <summary>
        /// Checks the licence, activating a key that is stored but not yet activated, then the
        /// trial. Never throws.
        /// </summary>
        public static LicenseStatus GetOrActivateStatus()
        {
            try
            {
                int licence = LexActivator.IsLicenseGenuine();

                // A key stored on this machine without an activation: try to activate it now.
                if (licence == LexStatusCodes.LA_FAIL && StoredLicenseKey() != null)
                {
                    if (ActivateStoredKey() == null)
                        licence = LexActivator.IsLicenseGenuine();
                }

                if (licence == LexStatusCodes.LA_OK)
                    return ActiveStatus();
                if (licence == LexStatusCodes.LA_EXPIRED)
                    return NotActivated(Properties.Resources.License_Expired);
                if (licence == LexStatusCodes.LA_SUSPENDED)
                    return NotActivated(Properties.Resources.License_Suspended);

                int trial = LexActivator.IsTrialGenuine();
                if (trial == LexStatusCodes.LA_OK)
                    return TrialStatus();
                if (trial == LexStatusCodes.LA_TRIAL_EXPIRED)
                {
                    DateTime? ended = TrialExpiryDate();
                    return new LicenseStatus
                    {
                        State      = LicenseState.TrialExpired,
                        ExpiryDate = ended,
                        Message    = string.Format(Properties.Resources.License_TrialExpired_Msg, ended),
                    };
                }

                // Neither a licence nor a trial: an ordinary first run, with no message.
                return new LicenseStatus { State = LicenseState.NotActivated };
            }
            catch (LexActivatorException ex) when (ex.Code == LexStatusCodes.LA_E_REVOKED)
            {
                return NotActivated(Properties.Resources.License_Revoked);
            }
            catch (Exception ex)
            {
                return new LicenseStatus
                {
                    State   = LicenseState.Error,
                    Message = string.Format(Properties.Resources.License_SystemError,
                        ex is LexActivatorException lex ? lex.Code : ex.HResult),
                };
            }
        }

        private static LicenseStatus ActiveStatus()
        {
            string? email = ReadOrNull(LexActivator.GetLicenseUserEmail);
            string message = string.IsNullOrWhiteSpace(email)
                ? Properties.Resources.License_Active
                : string.Format(Properties.Resources.License_ActiveWithEmail, email);

            // A licence without an expiry date reports 0.
            uint expiry = LexActivator.GetLicenseExpiryDate();
            if (expiry != 0)
                message += string.Format(Properties.Resources.License_ExpiryPipe, FromTimestamp(expiry));

            return new LicenseStatus
            {
                State            = LicenseState.Active,
                Message          = message,
                IsAutoCADEnabled = MetadataFlag(AutoCadMetadataKey),
                IsRevitEnabled   = MetadataFlag(RevitMetadataKey),
            };
        }

        private static LicenseStatus TrialStatus()
        {
            DateTime? end = TrialExpiryDate();
            int days = end.HasValue
                ? Math.Max(0, (int)Math.Ceiling((end.Value - DateTime.Now).TotalDays))
                : 0;

            string message = Properties.Resources.License_TrialMode + " — "
                + string.Format(Properties.Resources.License_TrialStatus, days);
            if (end.HasValue)
                message += " — " + string.Format(Properties.Resources.License_TrialExpiry, end.Value);

            return new LicenseStatus
            {
                State         = LicenseState.Trial,
                Message       = message,
                DaysRemaining = days,
                ExpiryDate    = end,
            };
        }

        private static LicenseStatus NotActivated(string message) =>
            new LicenseStatus { State = LicenseState.NotActivated, Message = message };

        // ── Actions ──

        /// <summary>Stores the key and activates it.</summary>
        /// <returns>Null on success, otherwise the message to show.</returns>
        public static string? ActivateWithKey(string key)
        {
            try
            {
                LexActivator.SetLicenseKey(key);
            }
            catch (LexActivatorException ex)
            {
                return ActivationMessage(ex.Code);
            }
            return ActivateStoredKey();
        }

        /// <summary>Starts the verified trial.</summary>
        /// <returns>Null on success, otherwise the message to show.</returns>
        public static string? StartTrial()
        {
            int code = StatusOf(LexActivator.ActivateTrial);
            switch (code)
            {
                case LexStatusCodes.LA_OK:                       return null;
                case LexStatusCodes.LA_TRIAL_EXPIRED:            return Properties.Resources.License_TrialExpiredUse;
                case LexStatusCodes.LA_E_TRIAL_ACTIVATION_LIMIT: return Properties.Resources.License_TrialActivationLimit;
                case LexStatusCodes.LA_E_TRIAL_NOT_ALLOWED:      return Properties.Resources.License_TrialNotAllowed;
                case LexStatusCodes.LA_E_INET:                   return Properties.Resources.License_TrialNoInternet;
                default: return string.Format(Properties.Resources.License_TrialError_Code, code);
            }
        }

        /// <summary>Deactivates the licence on this machine, freeing its activation slot.</summary>
        /// <returns>Null on success, otherwise the message to show.</returns>
        public static string? Deactivate()
        {
            int code = StatusOf(LexActivator.DeactivateLicense);
            return code == LexStatusCodes.LA_OK
                ? null
                : string.Format(Properties.Resources.License_DeactivateError, code);
        }

        // ── Helpers ──

        /// <summary>Activates the key already handed to LexActivator; null on success.</summary>
        private static string? ActivateStoredKey() =>
            ActivationMessage(StatusOf(LexActivator.ActivateLicense));

        /// <summary>The status a LexActivator call returns, or the code of the error it throws.</summary>
        private static int StatusOf(Func<int> call)
        {
            try
            {
                return call();
            }
            catch (LexActivatorException ex)
            {
                return ex.Code;
            }
        }

        private static string? ActivationMessage(int code)
        {
            switch (code)
            {
                case LexStatusCodes.LA_OK:                 return null;
                case LexStatusCodes.LA_E_LICENSE_KEY:      return Properties.Resources.License_InvalidKey;
                case LexStatusCodes.LA_E_ACTIVATION_LIMIT: return Properties.Resources.License_ActivationLimit;
                case LexStatusCodes.LA_E_INET:             return Properties.Resources.License_NoInternet;
                case LexStatusCodes.LA_E_REVOKED:          return Properties.Resources.License_Revoked;
                case LexStatusCodes.LA_EXPIRED:            return Properties.Resources.License_Expired;
                case LexStatusCodes.LA_SUSPENDED:          return Properties.Resources.License_Suspended;
                case LexStatusCodes.LA_FAIL:               return Properties.Resources.License_ActivateFailed;
                default: return string.Format(Properties.Resources.License_ActivateError_Code, code);
            }
        }

        /// <summary>The licence key stored on this machine, or null where there is none.</summary>
        private static string? StoredLicenseKey()
        {
            string? key = ReadOrNull(LexActivator.GetLicenseKey);
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }

        private static bool MetadataFlag(string key)
        {
            string? value = ReadOrNull(() => LexActivator.GetLicenseMetadata(key));
            return bool.TryParse(value?.Trim(), out bool enabled) && enabled;
        }

        private static DateTime? TrialExpiryDate()
        {
            uint end = LexActivator.GetTrialExpiryDate();
            return end == 0 ? null : FromTimestamp(end);
        }

        /// <summary>Reads an optional licence field; a missing field throws in LexActivator.</summary>
        private static string? ReadOrNull(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (LexActivatorException)
            {
                return null;
            }
        }

        private static DateTime FromTimestamp(uint seconds) =>
            DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
    }
}
