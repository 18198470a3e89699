namespace LanveVan
{
    /// <summary>
    /// Outcome of LicenseSecurityManager.VerifyLicenseKeyLocal: either Valid with the parsed key
    /// parts, or an ErrorCode (EMPTY, BLACKLISTED, FORMAT, SIGNATURE, EXPIRED) and its message.
    /// </summary>
    public class LicenseVerifyResult
    {
        public bool Valid;
        public string ErrorCode;
        public string ErrorMessage;
        public string NormalizedKey;
        public string PrefixCode;
        public string Tier;
        public string ExpCode;
    }
}
