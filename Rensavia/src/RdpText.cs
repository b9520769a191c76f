/*
 * Turns Remote Desktop numeric codes into decisions and text: which disconnect reasons count as
 * normal, and a readable sign-in error message.
 */
namespace Rensavia
{
    public static class RdpText
    {
        public static bool IsNormal(int reason)
        {
            return reason == 0 || reason == 1 || reason == 2 || reason == 3 || reason == 2824;
        }

        public static string Logon(int code)
        {
            if (code == 0) return "Sign-in failed: the username or password is not valid.";
            return "The remote computer reported a sign-in problem (code " + code + ").";
        }
    }
}
