namespace Gardalor.ClientServer.LicenseInstall
{
    public enum LicenseKeyTypes
    {
        SentinelHaspSL,
        GuardantOneBase
    }

    /// <summary>
    /// A licence key found on this machine, as the key list sends it.
    /// </summary>
    public class LicenseKeyInfo
    {
        public LicenseKeyInfo(LicenseKeyTypes licenseKeyType, string id, bool isActivated, string softKeyUpdateCounter)
        {
            LicenseKeyType = licenseKeyType;
            Id = id;
            IsActivated = isActivated;
            SoftKeyUpdateCounter = softKeyUpdateCounter;
        }

        public LicenseKeyTypes LicenseKeyType { get; }
        public string Id { get; }
        public bool IsActivated { get; }
        public string SoftKeyUpdateCounter { get; }
    }
}
