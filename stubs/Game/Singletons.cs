// Stand-in for the game (not the real game): the singleton bases. Instance is the one live component of the type.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T _instance;

        public static T Instance => _instance != null ? _instance : (_instance = Object.FindObjectOfType<T>());
        public static bool InstanceExists => Instance != null;
    }

    public abstract class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T> { }

    public abstract class PlayerSingleton<T> : Singleton<T> where T : PlayerSingleton<T> { }
}
