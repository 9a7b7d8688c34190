/*
 * Response object that carries a single screenshot location string.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
	public string Location { get; set; } = null!;
}
