/*
 * A group list's colour and group ids; the ids default to empty.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class GroupListResource
{
    public string? Color { get; set; }
    public string[] GroupIds { get; set; } = [];
}
