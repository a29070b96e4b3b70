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
