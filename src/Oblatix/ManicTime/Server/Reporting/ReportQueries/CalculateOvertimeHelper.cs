/*
 * Moves the end day of an overtime range back so that the unfinished current day is left out.
 */
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries;

public static class CalculateOvertimeHelper{
    public static (DateOnly to, bool useUntilTimeRestriction) CalculateToDateRangeForOvertime(DateOnly from, DateOnly initialTo, DateOnly today){
        DateOnly to;
        bool useUntilTimeRestriction = false;

        // If today falls inside the range, the range stops at yesterday: with from the 1st,
        // initialTo the 31st and today the 10th, to becomes the 9th.
        if (from <= today && today <= initialTo){
            if (from == today){
                // Special case when overtime is started today
                useUntilTimeRestriction = true;
                to = today;
            }
            else{
                to = today.AddDays(-1);
            }
        }
        else{
            to = initialTo;
        }

        return (to, useUntilTimeRestriction);
    }
}
