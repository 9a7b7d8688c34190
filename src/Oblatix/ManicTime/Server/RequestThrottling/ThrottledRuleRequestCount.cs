/*
 * Tracks in-flight requests for one throttling rule as a total plus per-user and per-IP tallies.
 * CanAdd decides admission from the rule's limits, Add records an admitted request, and Remove
 * undoes it. Each Add must therefore be matched by a Remove with the same request info.
 */
using System.Net;

namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottledRuleRequestCount{
    public ThrottledRuleRequestCount(ThrottlingRule rule){
        Rule = rule;
        TotalRequestCount = 0;
        RequestCountByUser = new Dictionary<int, int>();
        RequestCountByIp = new Dictionary<IPAddress, int>();
    }

    public ThrottlingRule Rule{ get; }
    public int TotalRequestCount{ get; set; }
    public Dictionary<int, int> RequestCountByUser{ get; }
    public Dictionary<IPAddress, int> RequestCountByIp{ get; }

    public bool CanAdd(ThrottlingRequestInfo request){
        // When MaxConcurrency is null the comparison is false, so the total never blocks.
        if(TotalRequestCount >= Rule.MaxConcurrency){
            return false;
        }

        if( Rule.MaxConcurrencyPerUser is {} maxConcurrencyPerUser && RequestCountByUser.GetValueOrDefault(request.UserId) >= maxConcurrencyPerUser){
            return false;
        }

        if( Rule.MaxConcurrencyPerIp is {} maxConcurrencyPerIp && RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) >= maxConcurrencyPerIp){
            return false;
        }
        return true;
    }

    public void Add(ThrottlingRequestInfo request){
        TotalRequestCount++;
        // Per-user tallies are kept only when the rule has a per-user limit, so otherwise the
        // dictionary stays empty.
        if (Rule.MaxConcurrencyPerUser is not null){
            RequestCountByUser[request.UserId] = RequestCountByUser.GetValueOrDefault(request.UserId) + 1;
        }

        if (Rule.MaxConcurrencyPerIp is not null){
            RequestCountByIp[request.RemoteIpAddress] = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) + 1;
        }
    }
    public void Remove(ThrottlingRequestInfo request){
        TotalRequestCount--;

        if (Rule.MaxConcurrencyPerUser is not null){
            var current = RequestCountByUser.GetValueOrDefault(request.UserId);
            // A count that falls to zero removes its key, so the dictionaries hold only users and
            // addresses with requests still in flight.
            if (current == 1){
                RequestCountByUser.Remove(request.UserId);
            }
            else{
                RequestCountByUser[request.UserId] = current - 1;
            }
        }

        if (Rule.MaxConcurrencyPerIp is not null){
            var current = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress);
            if (current == 1){
                RequestCountByIp.Remove(request.RemoteIpAddress);
            }
            else{
                RequestCountByIp[request.RemoteIpAddress] = current - 1;
            }
        }
    }
}
