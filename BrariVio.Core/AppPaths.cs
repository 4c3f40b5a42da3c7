namespace BrariVio.Core;

public static class AppPaths
{
    /// <summary>
    /// The user's data folder for the app. On Linux this follows XDG_DATA_HOME, so a test or run
    /// that sets it never touches the real user data.
    /// </summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "BrariVio");
}
