// Stand-in for the HASP runtime and its licence manager. It is a licence server, so it always
// refuses: it holds no key, and every call answers that no key was found. No setting or test makes
// it accept.
namespace Aladdin.HASP
{
    public enum HaspStatus
    {
        StatusOk = 0,
        KeyNotFound = 7
    }

    public enum HaspFileId
    {
        ReadOnly
    }

    public struct HaspFeature
    {
        public int Feature;

        public static HaspFeature FromFeature(int feature)
        {
            return new HaspFeature { Feature = feature };
        }
    }

    public class Hasp
    {
        public Hasp(HaspFeature feature)
        {
        }

        public static HaspStatus GetInfo(string scope, string format, string vendorCode, ref string info)
        {
            return HaspStatus.KeyNotFound;
        }

        public static HaspStatus Update(string update, ref string acknowledgement)
        {
            return HaspStatus.KeyNotFound;
        }

        public HaspStatus Login(string vendorCode, string scope)
        {
            return HaspStatus.KeyNotFound;
        }

        public HaspStatus Logout()
        {
            return HaspStatus.KeyNotFound;
        }

        public HaspFile GetFile(HaspFileId fileId)
        {
            return new HaspFile();
        }

        public HaspStatus Encrypt(byte[] data)
        {
            return HaspStatus.KeyNotFound;
        }

        public HaspStatus Decrypt(byte[] data)
        {
            return HaspStatus.KeyNotFound;
        }
    }

    public class HaspFile
    {
        public HaspStatus FileSize(ref int size)
        {
            return HaspStatus.KeyNotFound;
        }

        public HaspStatus Read(byte[] buffer, int offset, int length)
        {
            return HaspStatus.KeyNotFound;
        }
    }
}
