// Stand-in for the program's sign-in service, which is not rebuilt here: it only holds whether
// the user is signed in, false until the program signs in.
namespace FTM.Shared
{
    /// <summary>
    /// Whether the user is signed in to the AMT server.
    /// </summary>
    public static class FTMSecurity
    {
        public static bool IsLoggedIn { get; set; }
    }
}
