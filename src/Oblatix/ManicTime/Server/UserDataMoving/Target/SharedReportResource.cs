/*
 * A flat data copy of a SharedReport, with Create taking over its five values one property at a
 * time.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class SharedReportResource
{
	public int Id { get; set; }
	public string Hash { get; set; } = null!;
	public string? Name { get; set; }
	public string[] TagCombinations { get; set; } = null!;
	public int BillableFilterType { get; set; }

	/// <summary>
	/// Create reads each value straight from the given report and assigns it without checks or
	/// conversion, so whatever the report holds, null or not, appears here unchanged.
	/// </summary>
	public static SharedReportResource Create(SharedReport sharedReport)
	{
		return new SharedReportResource
		{
			Id = sharedReport.Id,
			Hash = sharedReport.Hash,
			Name = sharedReport.Name,
			TagCombinations = sharedReport.TagCombinations,
			BillableFilterType = sharedReport.BillableFilterType,
		};
	}
}
