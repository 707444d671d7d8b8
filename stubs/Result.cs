// Stand-in for the Proxy.Mono.Transport library's Result codes: only the member that src/ uses.
namespace Proxy.Mono.Transport
{
    public static class Result
    {
        public const int OK = 0;
    }
}
