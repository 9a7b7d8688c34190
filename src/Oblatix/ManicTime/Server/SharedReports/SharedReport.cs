/*
 * A shared report: its id, hash, optional name, tag combinations and a billable filter number.
 */
namespace Oblatix.ManicTime.Server.SharedReports;

public class SharedReport
{
    public int Id { get; set; }
    public string Hash { get; set; } = null!;
    public string? Name { get; set; }
    public string[] TagCombinations { get; set; } = null!;
    public int BillableFilterType { get; set; }
}
