/*
 * A plain data object that names one screenshot by user id, optional environment id, capture time
 * and sequence number, and Create fills all four in a single call.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
	/// <summary>
	/// The null! initializer lets a non-nullable property compile without a constructor value, so
	/// Create or an object initializer has to set it.
	/// </summary>
	public string OpenIdConnectUserId { get; set; } = null!;

	public string? EnvironmentId { get; set; }

	public DateTimeOffset ScreenshotTime { get; set; }

	public long Sequence { get; set; }

	public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
	{
		return new ScreenshotDocumentsResource
		{
			OpenIdConnectUserId = openIdConnectUserId,
			EnvironmentId = environmentId,
			ScreenshotTime = screenshotTime,
			Sequence=sequence,
		};
	}
}
