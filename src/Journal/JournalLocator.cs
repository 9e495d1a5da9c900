/*
 * Builds the game's journal folder path under Saved Games in the current user's profile.
 */
namespace EDCompanion.Reader.Journal;

public static class JournalLocator
{
    public static string GetJournalDirectory()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userProfile, "Saved Games", "Frontier Developments", "Elite Dangerous");
    }
}
