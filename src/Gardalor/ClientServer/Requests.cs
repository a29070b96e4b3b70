namespace Gardalor.ClientServer
{
    public class C2VRequest : ServerRequest
    {
    }
}
