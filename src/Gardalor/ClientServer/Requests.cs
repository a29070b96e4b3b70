namespace Gardalor.ClientServer
{
    public class C2VRequest : ServerRequest
    {
    }
}

namespace Gardalor.ClientServer
{
    public class AvailableLicenseKeysRequest : ServerRequest
    {
    }
}

namespace Gardalor.ClientServer
{
    public class InstallSoftKeyRequest : ServerRequest
    {
        /// <summary>
        /// A zip of updates named 0, 1, 2, …, or one update as it is.
        /// </summary>
        public byte[] Bytes { get; set; }
    }
}
