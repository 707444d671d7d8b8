// Stand-in for Proxy.Mono.Transport.PrxNetClient.Asf: the item and medium kinds that Connect passes on.
// The TCP stand-in ignores them, so they name no values.
namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
    public enum ItemNameType
    {
    }

    public enum MediumType
    {
    }
}
