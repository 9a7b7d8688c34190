/*
 * Throttling settings: an on/off switch, bounds for the retry-after value, and default and
 * specific rule lists, each nullable so that an absent setting stays null.
 */
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Server.RequestThrottling;

public class Throttling{
    public Throttling(bool? enabled, int? minRetryAfter, int? maxRetryAfter, ThrottlingRule[]? defaultRules, ThrottlingRule[]? rules){
        Enabled = enabled;
        MinRetryAfter = minRetryAfter;
        MaxRetryAfter = maxRetryAfter;
        DefaultRules = defaultRules;
        Rules = rules;
    }

    public bool? Enabled{ get; }
    public int? MinRetryAfter{ get; }

    public int? MaxRetryAfter{ get; }

    public ThrottlingRule[]? DefaultRules{ get; }

    public ThrottlingRule[]? Rules{ get; }
}
