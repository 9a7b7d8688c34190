/*
 * One throttling rule: which requests it applies to, plus its concurrency and queue limits; every
 * setting is nullable, with null meaning unset.
 */
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottlingRule{
    public ThrottlingRule(bool? enabled, ThrottlingRuleFilter[]? filters, int? maxConcurrency, int? maxConcurrencyPerUser, int? maxConcurrencyPerIp, int? maxQueueLength){
        Enabled = enabled;
        Filters = filters;
        MaxConcurrency = maxConcurrency;
        MaxConcurrencyPerUser = maxConcurrencyPerUser;
        MaxConcurrencyPerIp = maxConcurrencyPerIp;
        MaxQueueLength = maxQueueLength;
    }

    public bool? Enabled{ get; }
    public ThrottlingRuleFilter[]? Filters{ get; }
    public int? MaxConcurrency{ get; }
    public int? MaxConcurrencyPerUser{ get; }

    public int? MaxConcurrencyPerIp{ get; }
    public int? MaxQueueLength{ get; }

    /// <summary>
    /// Returns a copy that keeps every other setting and replaces only the filters.
    /// </summary>
    public ThrottlingRule WithFilters(ThrottlingRuleFilter[] filters) {
        return new ThrottlingRule(Enabled, filters, MaxConcurrency, MaxConcurrencyPerUser, MaxConcurrencyPerIp, MaxQueueLength);
    }

    /// <summary>
    /// True only when all four limits are null; Enabled and Filters play no part.
    /// </summary>
    public bool HasNoLimits() {
        return MaxConcurrency is null && MaxConcurrencyPerUser is null && MaxConcurrencyPerIp is null && MaxQueueLength is null;
    }
}
