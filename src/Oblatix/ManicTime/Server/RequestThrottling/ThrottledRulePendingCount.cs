/*
 * Counts pending requests against a fixed maximum; callers check CanAdd before Add and pair each
 * Add with a Remove.
 */
using Oblatix.ManicTime.Server.Controllers.Api;
using Microsoft.AspNetCore.Http;


namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottledRulePendingCount{
    public ThrottledRulePendingCount(int max){
        Max = max;
    }

    public int Max{ get; }
    public int Current{ get;  set; }

    public bool CanAdd() => Current < Max;
    public void Add(){ Current++; }

    public void Remove(){ Current--; }
}
