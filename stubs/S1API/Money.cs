// Stand-in for the S1API mod (not the real one): the cash balance, over the game's MoneyManager.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using MelonLoader;

[assembly: MelonInfo(typeof(S1API.S1APIMod), "S1API (Forked by Bars)", "3.2.1", "Stand-in")]

namespace S1API
{
    public sealed class S1APIMod : MelonMod { }
}

namespace S1API.Money
{
    public static class Money
    {
        public static float GetCashBalance() => NetworkSingleton<MoneyManager>.Instance.cashBalance;

        // Positive adds, negative takes; visualize shows the change, playSound plays the cash sound.
        public static void ChangeCashBalance(float amount, bool visualize, bool playSound) =>
            NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(amount, visualize, playSound);
    }
}
