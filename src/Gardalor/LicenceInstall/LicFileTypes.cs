using System;

namespace ServerLib.LicenceInstall
{
    /// <summary>
    /// The kinds of licence file.
    /// </summary>
    public enum LicFileTypes
    {
        SoftKey = 1
    }

    public static class GuidHelper
    {
        /// <summary>
        /// The GUID that marks a licence file of that kind: the kind's number, all else zero.
        /// </summary>
        public static Guid ZeroGuid(LicFileTypes type)
        {
            return new Guid((int)type, 0, 0, new byte[8]);
        }
    }
}
