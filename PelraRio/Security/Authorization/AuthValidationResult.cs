/*
 * Lists token check outcomes: absent, valid, expired, wrong request type, or invalid for a named
 * reason.
 */
namespace PelraRio.Security.Authorization
{
    public enum AuthValidationResult
    {
        NotPresent,
        Valid,
        Expired,
        RequestTypeMismatch,
        TokenInvalid,
        TokenInvalid_Location,
        TokenInvalid_LicenseKey,
    }
}
