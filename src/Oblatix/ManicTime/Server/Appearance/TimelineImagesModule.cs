/*
 * Builds a user's timeline image settings folder path under the data folder without creating it.
 */
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Appearance;

public static class TimelineImagesModule
{
    public static string GetImageSettingsFolderForParticularUser(int userId)
    {
        return Path.Combine(DataDirectoryProvider.DataDirectory, "TimelineImages", userId.ToString());
    }
}
