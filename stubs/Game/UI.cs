// Stand-in for the game's HUD, money, audio, input and UI states (not the real game). What a player would see or
// hear is reported through EngineHost.Report.
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration, bool playSound) =>
            EngineHost.Report("notice: " + subtitle);
    }

    // The black screen: Open fades to black, Close fades back.
    public class BlackOverlay : Singleton<BlackOverlay>
    {
        public void Open(float fadeTime, Action onDone)
        {
            EngineHost.Report("fade: out");
            onDone?.Invoke();
        }

        public void Close(float fadeTime, Action onDone)
        {
            EngineHost.Report("fade: in");
            onDone?.Invoke();
        }
    }

    public class StaminaBar : MonoBehaviour
    {
        public Slider[] Sliders;
        public CanvasGroup Group;
    }

    // The vanilla repaint menu: where its car stands and where its camera looks from.
    public class VehicleModMenu : Singleton<VehicleModMenu>
    {
        public Transform VehiclePosition;
        public Transform CameraPosition;

        public void Open(LandVehicle v)
        {
            if (VehiclePosition != null) v.AlignTo(VehiclePosition, EParkingAlignment.RearToKerb, true);
            EngineHost.Report("menu: repaint " + v.VehicleName);
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;

        public void ChangeCashBalance(float change, bool visualizeChange, bool playCashSound)
        {
            cashBalance += change;
            if (visualizeChange) EngineHost.Report("cash: " + change.ToString("+0.##;-0.##", CultureInfo.InvariantCulture));
            if (playCashSound) PlayCashSound();
        }

        public void PlayCashSound() => EngineHost.Report("sound: cash");
    }
}

namespace Il2CppScheduleOne.Core.Audio
{
    public enum EAudioType { FX, Ambient, Footsteps, Voice, Music, UI, World }
}

namespace Il2CppScheduleOne.Audio
{
    // The player's volume settings (0..1 per type, and the master volume) and the two mixer groups.
    public class AudioManager : Singleton<AudioManager>
    {
        public AudioMixerGroup MainGameMixer = new() { name = "Main Game" };
        public AudioMixerGroup MusicMixer = new() { name = "Music" };
        public float MasterVolume = 1f;
        readonly Dictionary<EAudioType, float> _volume = new();

        public float GetVolume(EAudioType type, bool scaled)
        {
            float v = _volume.TryGetValue(type, out var x) ? x : 1f;
            return scaled ? v * MasterVolume : v;
        }

        // Host: a volume setting.
        public void SetVolume(EAudioType type, float volume) => _volume[type] = Mathf.Clamp01(volume);
    }
}

namespace Il2CppScheduleOne.State
{
    public class StateProperties
    {
        public enum EMouseState { Hidden, Visible }
        public enum ECrosshairState { Visible, Hidden }
        public enum EEquippingState { Enabled, Hidden }
        public enum EInventoryState { Enabled, Disabled }
        public enum EHUDState { Visible, Hidden }
        public enum ECompassState { Visible, Hidden }
        public enum EMovementState { Free, Locked }
        public enum ELookState { Free, Locked }
        public enum EBlurState { None, Locked }

        public EMouseState Mouse;
        public ECrosshairState Crosshair;
        public EEquippingState Equipping;
        public EInventoryState Inventory;
        public EHUDState HUD;
        public ECompassState Compass;
        public EMovementState Movement;
        public ELookState Look;
        public EBlurState Blur;
        public PlayerCamera.ECameraMode CameraMode;

        public StateProperties(EMouseState mouse, ECrosshairState crosshair, EEquippingState equipping, EInventoryState inventory,
            EHUDState hud, ECompassState compass, EMovementState movement, ELookState look, EBlurState blur, PlayerCamera.ECameraMode cameraMode)
        {
            Mouse = mouse; Crosshair = crosshair; Equipping = equipping; Inventory = inventory; HUD = hud;
            Compass = compass; Movement = movement; Look = look; Blur = blur; CameraMode = cameraMode;
        }
    }

    // A UI state: pushed onto its parent's stack; the top of the stack is the state in force.
    public class MonoState : MonoBehaviour
    {
        public StateProperties Properties;
        public MonoState DefaultParent;
        public readonly List<MonoState> Pushed = new();   // states pushed onto this one, the last on top

        public void InitializeDefaultParent(MonoState parent) => DefaultParent = parent;

        public void PushToDefaultParent()
        {
            if (DefaultParent == null) return;
            DefaultParent.Pushed.Remove(this);
            DefaultParent.Pushed.Add(this);
        }

        public void PopFromDefaultParent()
        {
            if (DefaultParent != null) DefaultParent.Pushed.Remove(this);
        }

        // Host: the state in force: the top of what is pushed onto this one (live ones only), or this one.
        public MonoState Top
        {
            get
            {
                for (int i = Pushed.Count - 1; i >= 0; i--)
                    if (Pushed[i] != null) return Pushed[i].Top;
                return this;
            }
        }
    }

    public class SceneState : MonoBehaviour
    {
        static SceneState _current;
        MonoState _inGame;

        public static SceneState Current => _current != null ? _current : (_current = UnityEngine.Object.FindObjectOfType<SceneState>());

        // The root state of the world, made on first use: everything shown, moving and looking free.
        public MonoState InGame
        {
            get
            {
                if (_inGame != null) return _inGame;
                _inGame = gameObject.AddComponent<MonoState>();
                _inGame.Properties = new StateProperties(StateProperties.EMouseState.Hidden, StateProperties.ECrosshairState.Visible,
                    StateProperties.EEquippingState.Enabled, StateProperties.EInventoryState.Enabled, StateProperties.EHUDState.Visible,
                    StateProperties.ECompassState.Visible, StateProperties.EMovementState.Free, StateProperties.ELookState.Free,
                    StateProperties.EBlurState.None, PlayerCamera.ECameraMode.Normal);
                return _inGame;
            }
        }
    }
}

namespace Il2CppScheduleOne.Property
{
    // Only the namespace is used by the mod (an import).
    public class Property : MonoBehaviour { }
}

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public static bool IsTyping;          // host: a text field has the keyboard
        public static float VehicleDriveAxis; // host: the throttle (-1..1) the local driver holds

        static readonly List<(Action call, Func<bool> when, int priority)> _exit = new();

        // The game reads Escape each frame.
        static GameInput()
        {
            EngineHost.Stepped += _ => { if (Keyboard.current.escapeKey.wasPressedThisFrame) PressEscape(); };
        }

        public static void RegisterExitListener(Action listener, Func<bool> condition, int priority, bool alwaysCall)
        {
            _exit.Add((listener, condition, priority));
        }

        // An Escape press (EngineHost.Press(Key.Escape), or the host calls this). The listener of the highest priority (the later one on a tie) whose condition holds
        // takes it; false when none did.
        public static bool PressEscape()
        {
            int best = -1;
            for (int i = 0; i < _exit.Count; i++)
                if ((best < 0 || _exit[i].priority >= _exit[best].priority) && (_exit[i].when == null || _exit[i].when()))
                    best = i;
            if (best < 0) return false;
            _exit[best].call?.Invoke();
            return true;
        }

        // Host: a scene load drops the listeners.
        public static void ClearExitListeners() => _exit.Clear();
    }

    // Host: the game's managers on one object "@Managers" (vehicles, quests, money, notices, fade, audio, colours,
    // the repaint menu with its two spots at the origin, the scene state) and a HUD with the stamina bar (two sliders).
    public static class GameSetup
    {
        public static GameObject Managers()
        {
            var go = new GameObject("@Managers");
            go.AddComponent<VehicleManager>();
            go.AddComponent<Quests.QuestManager>();
            go.AddComponent<Money.MoneyManager>();
            go.AddComponent<UI.NotificationsManager>();
            go.AddComponent<UI.BlackOverlay>();
            go.AddComponent<Audio.AudioManager>();
            go.AddComponent<Vehicles.Modification.VehicleColors.VehicleColors>();
            go.AddComponent<State.SceneState>();
            var menu = go.AddComponent<UI.VehicleModMenu>();
            menu.VehiclePosition = new GameObject("VehiclePosition").transform;
            menu.CameraPosition = new GameObject("CameraPosition").transform;
            var hud = new GameObject("HUD");
            var bar = hud.AddComponent<UI.StaminaBar>();
            bar.Group = hud.AddComponent<CanvasGroup>();
            bar.Sliders = new Slider[2];
            for (int i = 0; i < 2; i++)
            {
                var s = new GameObject("Stamina" + i).AddComponent<Slider>();
                s.transform.SetParent(hud.transform, false);
                var fill = new GameObject("Fill");
                s.fillRect = fill.AddComponent<RectTransform>();
                fill.transform.SetParent(s.transform, false);
                fill.AddComponent<Image>().color = new Color(1f, 0.85f, 0.3f, 1f);
                s.value = 1f;
                bar.Sliders[i] = s;
            }
            return go;
        }
    }
}
