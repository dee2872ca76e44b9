/*
 * Holds the process-wide session: the connected user, the current site and the settings read from
 * parameter rows, all built once on the first getInstance call. The constructor loads every
 * setting and closes the application when a checked one is missing or when loading throws.
 * isAuthorized checks the connected user's profile rights by code or by group code.
 * getJalleviaWalletPaymentType maps a payment designation to a number from the brico or media
 * table, depending on which mode is enabled.
 */
using System.Collections.Generic;
using System.Windows;

namespace Mediatheque.Entity
{
    class CurrentSession
    {
        /// <summary>
        /// Single shared instance, created lazily by getInstance.
        /// </summary>
        private static CurrentSession session;

        /// <summary>
        /// Must be set before isAuthorized is called, since that method reads its profile without a
        /// null check.
        /// </summary>
        public User userConnected { get; set; }

        public Parameter dateUpdate { get; private set; }
        public Mode media { get; private set; }
        public Mode brico { get; private set; }
        public Parameter depositCheck { get; set; }
        public Parameter maxLoaning { get; set; }
        public Parameter maxLate { get; set; }
        public Parameter multiPost { get; set; }
        public Parameter url { get; private set; }
        public Site site { get; set; }
        public Parameter forceBeneficiairiesSync { get; set; }
        public Parameter walletAccountingCode { get; set; }
        public Parameter beneficiairyAccountingCode { get; set; }
        public Parameter freeLoaning { get; set; }
        public Parameter wsEnvironment { get; set; }
        public Parameter loaningsCallingAgainNumberHours { get; set; }
        public Parameter reloaningPeriodDaysNumber { get; set; }
        public Parameter alertBeneficiaryWallet { get; set; }

        public IDictionary<string, int> mediaJalleviaWalletPaymentTypes = new Dictionary<string, int>()
        {
            {"loan", 4 },
            {"penalty", 7 },
            {"cancellation", 8 },
            {"sale", 9 }
        };

        public IDictionary<string, int> bricoJalleviaWalletPaymentTypes = new Dictionary<string, int>()
        {
            {"loan", 5 },
            {"penalty", 10 },
            {"cancellation", 11 },
            {"sale", 12 }
        };

        private CurrentSession()
        {
            // The "site" parameter's value is an id passed to Site.get.
            string currentSiteId = "-1";

            try
            {
                dateUpdate = new Parameter("date_update", isCode: true);

                media = new Mode("media");
                brico = new Mode("brico");
                depositCheck = new Parameter("deposit_check", isCode: true);
                maxLoaning = new Parameter("max_loaning", isCode: true);
                maxLate = new Parameter("max_late", isCode: true);

                currentSiteId = (new Parameter("site", isCode: true).value);
                site = Site.get(currentSiteId);

                url = new Parameter("url", isCode: true);
                multiPost = new Parameter("multipost", isCode: true);
                forceBeneficiairiesSync = new Parameter("force_beneficiairies_sync", isCode: true);
                walletAccountingCode = new Parameter("wallet_accounting_code", isCode: true);
                beneficiairyAccountingCode = new Parameter("beneficiairy_accounting_code", isCode: true);
                freeLoaning = new Parameter("free_loaning", isCode: true);
                wsEnvironment = new Parameter("ws_environment_id", isCode: true);
                loaningsCallingAgainNumberHours = new Parameter("loanings_calling_again_number_hours", isCode: true);
                reloaningPeriodDaysNumber = new Parameter("reloaning_period_days_number", isCode: true);
                alertBeneficiaryWallet = new Parameter("alert_beneficiary_wallet", isCode: true);

                // An Id of "-1" on a loaded parameter or mode means its row was not found.
                // multiPost and site are not part of this check.
                if (
                    dateUpdate.Id == "-1" || media.Id == "-1" || brico.Id == "-1" || depositCheck.Id == "-1" || maxLoaning.Id == "-1"
                    || maxLate.Id == "-1" || url.Id == "-1" || forceBeneficiairiesSync.Id == "-1" || walletAccountingCode.Id == "-1"
                    || beneficiairyAccountingCode.Id == "-1" || freeLoaning.Id == "-1" || wsEnvironment.Id == "-1" || loaningsCallingAgainNumberHours.Id == "-1"
                    || reloaningPeriodDaysNumber.Id == "-1" || alertBeneficiaryWallet.Id == "-1"
                )
                {
                    MessageBox.Show("Une erreur est survenue durant l'initialisation du logiciel.\nL'application va se fermer.", "Erreur");
                    Application.Current.Shutdown();
                }
            }
            catch
            {
                // Any exception while loading settings leads to the same message and shutdown.
                MessageBox.Show("Une erreur est survenue durant l'initialisation du logiciel.\nL'application va se fermer.", "Erreur");
                Application.Current.Shutdown();
            }
        }

        public static CurrentSession getInstance()
        {
            if (session == null)
            {
                session = new CurrentSession();
            }
            return session;
        }

        public bool isAuthorized(string code)
        {
            bool res = false;
            // Every right in the profile is visited. A match on the right's own code or on its
            // group's code grants access, so holding any right of a group authorizes that group's
            // code.
            foreach (Right right in userConnected.profile.rights)
            {
                if (right.code == code)
                {
                    res = true;
                }
                else if (right.group != null && right.group.code == code)
                {
                    res = true;
                }
            }
            return res;
        }

        public int getJalleviaWalletPaymentType(string typeDesignation)
        {
            // Brico is tried before media, so when both modes are enabled brico wins: "penalty"
            // gives 10 rather than 7.
            if (brico.enabled && bricoJalleviaWalletPaymentTypes.ContainsKey(typeDesignation))
            {
                return bricoJalleviaWalletPaymentTypes[typeDesignation];
            }
            if (media.enabled && mediaJalleviaWalletPaymentTypes.ContainsKey(typeDesignation))
            {
                return mediaJalleviaWalletPaymentTypes[typeDesignation];
            }

            // Returned when neither enabled mode knows the designation, for example "refund", or
            // when both modes are disabled.
            return -1;
        }
    }
}
