namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
	public string OpenIdConnectUserId { get; set; } = null!;

	public string? EnvironmentId { get; set; } = null!;

	public DateTimeOffset ScreenshotTime { get; set; }

	public long Sequence { get; set; }

	public static ScreenshotDocumentsResource Create(string OpenIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
	{
		// In this initializer, the left OpenIdConnectUserId is the property and the right one is
		// the parameter.
		return new ScreenshotDocumentsResource
		{
			OpenIdConnectUserId = OpenIdConnectUserId,
			EnvironmentId = environmentId,
			ScreenshotTime = screenshotTime,
			Sequence=sequence,
		};
	}
}
