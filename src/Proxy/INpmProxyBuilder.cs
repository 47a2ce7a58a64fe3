/*
 * Contract for turning scan proxies into npm's http and https proxy URLs.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Proxy;

public interface INpmProxyBuilder
{
    (string httpProxyAuthPrefix, string httpsProxyAuthPrefix) GetProxy(IEnumerable<Infrastructure.HttpRequests.Proxy> proxies);
}
