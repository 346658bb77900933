// Stand-in for Steam's library (Steamworks.NET), not the real one: only the members that
// SteamUtil calls. It answers as Steam does when it isn't running or the game isn't owned,
// so the Steam check never passes.
namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }
    }

    public static class SteamAPI
    {
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            return false;
        }

        public static bool Init()
        {
            return false;
        }
    }
}
