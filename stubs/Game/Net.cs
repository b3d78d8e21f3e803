// Stand-in for the game's network (not the real game or FishNet): one process plays one machine. The host's part
// plays the other machines: it reads what this one sent and hands in what the others send.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        // Host: true on the host (the default, as in single player), false on a client.
        public static bool IsServer { get; set; } = true;
    }

    // A networked object's identity; the host may set ObjectId so a car has the same id on every machine.
    public class NetworkObject
    {
        static int _next;
        public int ObjectId = ++_next;
    }

    public class NetworkConnection { }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

    public class QuestManager : NetworkSingleton<QuestManager>
    {
        // Host: what this machine sent to the host (as a client) and to the clients (as the host), in order.
        public readonly List<string> SentToHost = new();
        public readonly List<string> SentToClients = new();
        // Host: the quest states this machine holds.
        public readonly Dictionary<string, EQuestState> States = new();

        // A client's call goes to the host; on the host it runs here.
        public void SendQuestState(string questName, EQuestState state)
        {
            if (InstanceFinder.IsServer) RpcLogic___SendQuestState_2669582547(questName, state);
            else SentToHost.Add(questName);
        }

        // The host's call runs here (the host is a client too) and goes to every client.
        public void ReceiveQuestState(NetworkConnection conn, string questName, EQuestState state)
        {
            RpcLogic___ReceiveQuestState_1357270513(conn, questName, state);
            SentToClients.Add(questName);
        }

        // The server's side: the new state goes to everyone.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcLogic___SendQuestState_2669582547(string questName, EQuestState state)
        {
            ReceiveQuestState(null, questName, state);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcLogic___ReceiveQuestState_1357270513(NetworkConnection conn, string questName, EQuestState state)
        {
            States[questName] = state;
        }

        // Host: a client's SendQuestState arrives on this machine, the host.
        public void FromClient(string questName, EQuestState state = EQuestState.Inactive) =>
            RpcLogic___SendQuestState_2669582547(questName, state);

        // Host: the host's ReceiveQuestState arrives on this machine, a client.
        public void FromHost(string questName, EQuestState state = EQuestState.Inactive) =>
            RpcLogic___ReceiveQuestState_1357270513(new NetworkConnection(), questName, state);
    }
}
