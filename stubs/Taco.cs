// Stand-in for Proxy.Mono.Utility.FormattedData.Taco: the RPC format codes that RpcCommand and RpcReply read,
// with the values of Const's RPC_IN_ and RPC_OUT_ codes.
namespace Proxy.Mono.Utility.FormattedData.Taco
{
    public enum DataTypeConst
    {
        TacoInteger = 0x01,
        TacoString = 0x02,
        TacoHyper = 0x04,
        TacoRecord = 0x83,
        TacoInteger_Direction_Out = TacoInteger | 0x40,
        TacoString_Direction_Out = TacoString | 0x40,
        TacoHyper_Direction_Out = TacoHyper | 0x40,
        TacoRecord_Direction_Out = TacoRecord | 0x40,
        TacoRecord2 = 0x43
    }
}
