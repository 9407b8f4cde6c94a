/*
 * Names the proxy protocol kinds: HTTP and three SOCKS variants.
 */
namespace Rest
{
    public enum ProxyType
    {
        HTTP,
        Socks4,
        Socks4A,
        Socks5
    }
}
