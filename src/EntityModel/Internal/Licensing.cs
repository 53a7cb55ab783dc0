/*
 * Entity classes for licensing, notifications and user authorization. A License ties one catalog
 * entry (LicenseCodeCatalogID) to an owner given by the pair OwnerType and OwnerID.
 * LicenseSyncAudit records one licence sync request with its outcome and counts. A User belongs to
 * one UserAuthorizationGroup, and UserAuthorizationGroupMatch pairs a group with a controller
 * name.
 */
using LorlaNor.Core.Domain.Internal.Enums;

namespace EntityModel.Internal
{
    public class License
    {
        public int LicenseID { get; set; }
        public int LicenseCodeCatalogID { get; set; }
        /// <summary>
        /// The owner is the pair (OwnerType, OwnerID); LicenseSnapshot.OwnerKey turns it into text,
        /// e.g. (Source, 7) becomes "Source:7".
        /// </summary>
        public LicenseOwnerType OwnerType { get; set; }
        public int OwnerID { get; set; }
        public bool Status { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        public string LastError { get; set; }
    }

    public class LicenseCodeCatalog
    {
        public int LicenseCodeCatalogID { get; set; }
        /// <summary>
        /// A code equal to "Unlicensed", in any letter case, is the one
        /// LicenseCatalogCodes.IsUnlicensed treats as needing no licence.
        /// </summary>
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
    }

    public class LicenseSyncAudit
    {
        public int LicenseSyncAuditID { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string RequestPayload { get; set; }
        public string Result { get; set; }
        public string ErrorMessage { get; set; }
        public int UpdatedLicenseCount { get; set; }
        public string NotFoundCodes { get; set; }
        public string ResponseSummary { get; set; }
    }

    public class Notification
    {
        public int NotificationID { get; set; }
        public int UserID { get; set; }
        public string Path { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string Priority { get; set; }
        public bool Status { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedAt { get; set; }
        public int RepeatCount { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so callers can enumerate it without a null
        /// check.
        /// </summary>
        public DateTime[] PreviousDates { get; set; } = Array.Empty<DateTime>();
    }

    public class User
    {
        public int UserID { get; set; }
        public int UserAuthorizationGroupID { get; set; }
    }

    public class UserAuthorizationGroup
    {
        public int UserAuthorizationGroupID { get; set; }
    }

    public class UserAuthorizationGroupMatch
    {
        public int UserAuthorizationGroupMatchID { get; set; }
        public int UserAuthorizationGroupID { get; set; }
        public string ControllerName { get; set; }
    }
}
