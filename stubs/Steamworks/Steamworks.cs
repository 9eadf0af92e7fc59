// Stand-in for Steamworks.NET (not Steam): one fixed local user, achievements kept in memory, callbacks called when their result is produced.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized => true;
}

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }
    }

    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public override string ToString() => m_SteamID.ToString();
    }

    public struct HAuthTicket
    {
        public uint m_HAuthTicket;

        public HAuthTicket(uint value) { m_HAuthTicket = value; }
    }

    public struct CGameID
    {
        public ulong m_GameID;

        public CGameID(AppId_t appId) { m_GameID = appId.m_AppId; }

        public static explicit operator ulong(CGameID id) => id.m_GameID;
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
    }

    public struct UserStatsReceived_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
        public CSteamID m_steamIDUser;
    }

    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public string m_rgchAchievementName;
    }

    public class Callback<T>
    {
        private static readonly List<Callback<T>> registered = new List<Callback<T>>();

        static Callback() => UnityEngine.Host.resetHooks.Add(registered.Clear);
        private readonly Action<T> handler;

        private Callback(Action<T> handler) { this.handler = handler; }

        public static Callback<T> Create(Action<T> handler)
        {
            var callback = new Callback<T>(handler);
            registered.Add(callback);
            return callback;
        }

        internal static void Raise(T result)
        {
            foreach (var callback in registered.ToArray()) callback.handler(result);
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new AppId_t(480);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => "Player";
    }

    public static class SteamUser
    {
        private static uint lastTicket;

        public static CSteamID GetSteamID() => new CSteamID(76561197960265729UL);

        /// <summary>
        /// The ticket bytes here are just the fixed user ID followed by a counter, cut to
        /// cbMaxTicket, and the response callback runs before this returns. Steamworks issues an
        /// opaque ticket and delivers the response later through SteamAPI.RunCallbacks.
        /// </summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            var ticket = new HAuthTicket(++lastTicket);
            byte[] data = new byte[12];
            BitConverter.GetBytes(GetSteamID().m_SteamID).CopyTo(data, 0);
            BitConverter.GetBytes(ticket.m_HAuthTicket).CopyTo(data, 8);
            pcbTicket = (uint)Math.Min(data.Length, cbMaxTicket);
            Array.Copy(data, pTicket, pcbTicket);
            Callback<GetAuthSessionTicketResponse_t>.Raise(new GetAuthSessionTicketResponse_t { m_hAuthTicket = ticket, m_eResult = EResult.k_EResultOK });
            return ticket;
        }
    }

    public static class SteamUserStats
    {
        private static readonly HashSet<string> achieved = new HashSet<string>();
        private static readonly HashSet<string> unstored = new HashSet<string>();

        public static bool RequestCurrentStats()
        {
            Callback<UserStatsReceived_t>.Raise(new UserStatsReceived_t { m_nGameID = (ulong)new CGameID(SteamUtils.GetAppID()), m_eResult = EResult.k_EResultOK, m_steamIDUser = SteamUser.GetSteamID() });
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = achieved.Contains(pchName);
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            if (achieved.Add(pchName)) unstored.Add(pchName);
            return true;
        }

        /// <summary>
        /// Both callbacks run at once, inside this call, and always report success. With Steamworks
        /// they arrive later through SteamAPI.RunCallbacks and can fail.
        /// </summary>
        public static bool StoreStats()
        {
            ulong gameId = (ulong)new CGameID(SteamUtils.GetAppID());
            Callback<UserStatsStored_t>.Raise(new UserStatsStored_t { m_nGameID = gameId, m_eResult = EResult.k_EResultOK });
            foreach (string name in unstored) Callback<UserAchievementStored_t>.Raise(new UserAchievementStored_t { m_nGameID = gameId, m_rgchAchievementName = name });
            unstored.Clear();
            return true;
        }
    }
}
