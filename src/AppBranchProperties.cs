/*
 * Holds the signed-in user's branch context in static properties, so one set of values is shared
 * by all code in the application domain and each write replaces it for every later reader. The
 * tests expect IntegrationManager to send these values as request headers.
 */
namespace BLL.Base
{
    /// <summary>The signed-in user's branch context, filled by the sign-in code.</summary>
    public static class AppBranchProperties
    {
        public static string BranchServerName { get; set; }
        public static string BranchDatabaseName { get; set; }
        public static string BranchLogDatabaseName { get; set; }
        public static AppUser CurrentUser { get; set; }
        public static int CurrentUserCode { get; set; }
        public static string BranchCountryCode { get; set; }
        /// <summary>Encrypted with <see cref="DALTATOWeb.Helper.EncryptionManager"/>.</summary>
        public static string HasWhatsAppService { get; set; }
        public static string AuditingDataEnabled { get; set; }
        public static AppBranch SelectedBranch { get; set; }
        public static bool IsSendMail { get; set; }
        public static bool IsGeneralPassword { get; set; }
        public static string Token { get; set; }
    }

    public class AppUser
    {
        public string Lang { get; set; }
    }

    public class AppBranch
    {
        /// <summary>
        /// Nullable, while ClientCode is 0 when not set.
        /// </summary>
        public int? BranchId { get; set; }
        public int ClientCode { get; set; }
    }
}
