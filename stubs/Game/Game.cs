// Stand-in for the game's own classes: characters, their UI and camera, the level loader, layers and controls.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public struct UID
{
    readonly string value;
    public UID(string value) { this.value = value; }
    public static implicit operator string(UID u) => u.value;
    public override string ToString() => value;
}

public class PlayerSystem { }

public class CharacterStats
{
    public void RestoreAllVitals() { }
}

public class Character : MonoBehaviour
{
    public enum SpellCastType { NONE = -1, Default = 0, Fast = 1 }
    public enum SpellCastModifier { Immobilized = 0, Mobile = 1 }

    public UID UID;
    public string Name;
    public CharacterUI CharacterUI;
    public CharacterCamera CharacterCamera;
    public CharacterStats Stats = new CharacterStats();
    public PlayerSystem OwnerPlayerSys;
    public bool IsLocalPlayer;
    public bool InCombat;
    public bool InLocomotion = true;
    public bool IsCasting;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (CharacterCamera != null) CharacterCamera.transform.position = position;
    }

    public void SpellCastAnim(SpellCastType type, SpellCastModifier modifier, int sheathRequired) =>
        System.Console.WriteLine("game: " + Name + " casts (" + type + ", " + modifier + ")");

    // The game reads its controls each frame; what reaches it is logged, so blocked input shows.
    void Update()
    {
        if (!IsLocalPlayer) return;
        if (ControlsInput.Jump(0)) System.Console.WriteLine("game: Jump");
        if (ControlsInput.Interact(0)) System.Console.WriteLine("game: Interact");
        if (ControlsInput.Sprint(0)) System.Console.WriteLine("game: Sprint");
        if (ControlsInput.DodgeButtonDown(0)) System.Console.WriteLine("game: DodgeButtonDown");
        if (ControlsInput.MenuCancelSystem()) System.Console.WriteLine("game: MenuCancelSystem");
    }
}

public class CharacterManager
{
    public static CharacterManager Instance;
    public Character GetFirstLocalCharacter() =>
        Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c => c.IsLocalPlayer);
}

public class Panel : MonoBehaviour
{
    public bool IsShown { get; private set; }
    public void Show() => IsShown = true;
    public void Hide() => IsShown = false;
}

public class CharacterUI : MonoBehaviour
{
    public bool MenuOpen;
    public Panel PendingDemoCharSelectionScreen;
    public Panel NotificationPanel, SmallNotificationPanel;
    public bool IsMenuFocused => MenuOpen || PendingDemoCharSelectionScreen != null && PendingDemoCharSelectionScreen.IsShown;
    public bool IsDialogueInProgress => false;
}

/// <summary>The camera rig: it turns with the yaw and follows the character; its camera, a child, pitches.</summary>
public class CharacterCamera : MonoBehaviour
{
    public Camera CameraScript;
    public Character Target;

    void LateUpdate()
    {
        if (Target != null) transform.position = Target.transform.position;
    }
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance;
    public bool IsOverallLoadingDone;
}

public static class SceneManagerHelper
{
    public static string ActiveSceneName => SceneManager.GetActiveScene().name;
}

public static class Global
{
    public const int EnvironmentLayer = 11, CharactersLayer = 8;
    public static int FullEnvironmentMask => 1 << EnvironmentLayer;
    public static int GeneralEnvironmentMask => 1 << EnvironmentLayer;
    public static int CharactersMask => 1 << CharactersLayer;
}

public class InteractionSwitchArea : MonoBehaviour { }

/// <summary>The game's control queries, by player id. Not inlined, so patches take.</summary>
public static class ControlsInput
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool Jump(int playerId) => Input.GetKeyDown(KeyCode.Space);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool Interact(int playerId) => Input.GetKeyDown(KeyCode.E);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool Sprint(int playerId) => Input.GetKey(KeyCode.LeftShift);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool DodgeButtonDown(int playerId) => Input.GetKeyDown(KeyCode.LeftAlt);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool DodgeButton(int playerId) => Input.GetKey(KeyCode.LeftAlt);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool StealthButton(int playerId) => Input.GetKeyDown(KeyCode.C);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool AutoRun(int playerId) => Input.GetKeyDown(KeyCode.R);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsLastActionGamepad(int playerId) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool MenuCancelSystem() => Input.GetKeyDown(KeyCode.Escape);
}
