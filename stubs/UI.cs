// Stand-in for the game and ScriptHookVDotNet v3, not the real API: what src/ shows on screen,
// kept in Host for the host's part to read.
namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message, bool blinking) { Host.Notifications.Add(message); }
    }

    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration) { Host.Subtitles.Add(message); }
    }
}
