using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver.Npm.Proxy;

public sealed class NpmProxyBuilder : INpmProxyBuilder
{
    /// <summary>
    /// For each of http and https, the first proxy of that protocol as
    /// http://[user:password@]host:port, or an empty string when there is none.
    /// </summary>
    public (string httpProxyAuthPrefix, string httpsProxyAuthPrefix) GetProxy(IEnumerable<Infrastructure.HttpRequests.Proxy> proxies)
    {
        List<Infrastructure.HttpRequests.Proxy> proxyList = proxies.EmptyIfNull().ToList();
        return (BuildPrefix(proxyList.FirstOrDefault(p => p.Protocol.EqualsIgnoreCase("http"))),
            BuildPrefix(proxyList.FirstOrDefault(p => p.Protocol.EqualsIgnoreCase("https"))));
    }

    private static string BuildPrefix(Infrastructure.HttpRequests.Proxy? proxy)
    {
        if (proxy == null)
        {
            return string.Empty;
        }

        string credentials = proxy.Username.IsNullOrEmpty()
            ? string.Empty
            : $"{Uri.EscapeDataString(proxy.Username)}:{Uri.EscapeDataString(proxy.Password ?? string.Empty)}@";
        return $"http://{credentials}{proxy.Host}:{proxy.Port}";
    }
}
