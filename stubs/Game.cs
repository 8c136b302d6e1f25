// Stand-in for the casino game itself: money, quota, days, scenes with the elevator, players, saves
// and the escape menu, in the plainest form that lets the mod run.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Extensions;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>The game's money: Mantissa × 10^Exponent. Values below 10^15 keep exponent 0, so whole dollars stay exact.</summary>
public struct BigNumber : IComparable<BigNumber>
{
    public readonly double Mantissa; public readonly long Exponent;
    public static readonly BigNumber Zero = default, MaxValue = new BigNumber(9.999999999999998, 1000000000);
    public BigNumber(double mantissa, long exponent)
    {
        Mantissa = 0; Exponent = 0;
        if (mantissa == 0 || double.IsNaN(mantissa)) return;
        long magnitude = exponent + (long)Math.Floor(Math.Log10(Math.Abs(mantissa)));
        if (magnitude < 15) { Mantissa = mantissa * Math.Pow(10, exponent); return; }
        Mantissa = mantissa / Math.Pow(10, magnitude - exponent); Exponent = magnitude;
        if (Math.Abs(Mantissa) >= 10) { Mantissa /= 10; Exponent++; }
    }
    public static BigNumber FromDouble(double value) => new BigNumber(value, 0);
    public double ToDouble() => Mantissa * Math.Pow(10, Exponent);
    public bool IsZero => Mantissa == 0;
    public static BigNumber operator +(BigNumber a, BigNumber b)
    {
        if (a.Exponent < b.Exponent) (a, b) = (b, a);
        return a.Exponent - b.Exponent > 17 ? a : new BigNumber(a.Mantissa + b.Mantissa * Math.Pow(10, b.Exponent - a.Exponent), a.Exponent);
    }
    public static BigNumber operator -(BigNumber a) => new BigNumber(-a.Mantissa, a.Exponent);
    public static BigNumber operator -(BigNumber a, BigNumber b) => a + -b;
    public static BigNumber operator *(BigNumber a, double factor) => new BigNumber(a.Mantissa * factor, a.Exponent);
    public int CompareTo(BigNumber other) => Math.Sign((this - other).Mantissa);
    public static bool operator ==(BigNumber a, BigNumber b) => a.Mantissa == b.Mantissa && a.Exponent == b.Exponent;
    public static bool operator !=(BigNumber a, BigNumber b) => !(a == b);
    public static bool operator <(BigNumber a, BigNumber b) => a.CompareTo(b) < 0;
    public static bool operator >(BigNumber a, BigNumber b) => a.CompareTo(b) > 0;
    public static bool operator <=(BigNumber a, BigNumber b) => a.CompareTo(b) <= 0;
    public static bool operator >=(BigNumber a, BigNumber b) => a.CompareTo(b) >= 0;
    public override bool Equals(object obj) => obj is BigNumber other && this == other;
    public override int GetHashCode() => HashCode.Combine(Mantissa, Exponent);
    public static BigNumber Min(BigNumber a, BigNumber b) => a < b ? a : b;
    public static BigNumber Max(BigNumber a, BigNumber b) => a > b ? a : b;
    public static BigNumber Clamp(BigNumber value, BigNumber min, BigNumber max) => Max(min, Min(max, value));
}

public static class MoneyFormatter
{
    public static string FormatWithDollar(BigNumber value, bool cents) => value.Exponent == 0
        ? value.Mantissa.ToString(cents ? "$#,0.00;-$#,0.00" : "$#,0;-$#,0", CultureInfo.InvariantCulture)
        : "$" + value.Mantissa.ToString("0.###", CultureInfo.InvariantCulture) + "e" + value.Exponent;
}

namespace Extensions
{
    public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        private void Awake() => Instance = (T)this;
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}

public enum GameState { MainMenu, Home, Casino, DayPhase, LosingPit, GameOver }
public enum ChangeType { Other, Reset, Quota }
public enum InputLayer { World, UI }
public static class InputEvents { public static InputLayer ActiveLayer = InputLayer.World; }
public class CursorManager : MonoBehaviour { public enum CursorType { Default, Hand } }
public interface IInteractable { void OnInteract(PlayerInteract player); }
public abstract class InteractableBase : MonoBehaviour, IInteractable { public abstract void OnInteract(PlayerInteract player); }
public sealed class PlayerController : NetworkBehaviour { }

/// <summary>The player's E: the nearest interactable within reach, while world input is active.</summary>
public sealed class PlayerInteract : NetworkBehaviour
{
    private void Update()
    {
        if (!isLocalPlayer || InputEvents.ActiveLayer != InputLayer.World || !Keyboard.current.eKey.wasPressedThisFrame) return;
        var target = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<IInteractable>()).OfType<Component>()
            .Where(c => Vector3.Distance(c.transform.position, transform.position) <= 3f).OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        (target as IInteractable)?.OnInteract(this);
    }
}

public sealed class EscapeMenu : MonoBehaviour
{
    public bool isOpen;
    private void Update() { if (Keyboard.current.escapeKey.wasPressedThisFrame) ToggleEscapeMenu(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleEscapeMenu() { isOpen = !isOpen; InputEvents.ActiveLayer = isOpen ? InputLayer.UI : InputLayer.World; }
}

/// <summary>The elevator: a 12 × 9 floor, the trigger that tells who is inside, and the players' spawn point.</summary>
public sealed class ElevatorManager : MonoBehaviour
{
    public Transform playerSpawnPosition;
    private Collider checkCollider;
    private void Awake()
    {
        Part("Floor", new Vector3(0, -.25f, 0), new Vector3(12, .5f, 9), false);
        checkCollider = Part("Check", new Vector3(0, 2, 0), new Vector3(12, 4, 9), true);
        playerSpawnPosition = new GameObject("Spawn").transform; playerSpawnPosition.SetParent(transform, false);
    }
    BoxCollider Part(string name, Vector3 center, Vector3 size, bool trigger)
    {
        var box = new GameObject(name, typeof(BoxCollider)).GetComponent<BoxCollider>(); box.transform.SetParent(transform, false);
        box.center = center; box.size = size; box.isTrigger = trigger; return box;
    }
}

public sealed class MoneyManager : NetworkSingleton<MoneyManager>
{
    public BigNumber balance;
    double _dayStartBalanceM; long _dayStartBalanceE;
    public double Network_dayStartBalanceM { get => _dayStartBalanceM; set => _dayStartBalanceM = value; }
    public long Network_dayStartBalanceE { get => _dayStartBalanceE; set => _dayStartBalanceE = value; }
    public BigNumber dayStartBalance => new BigNumber(_dayStartBalanceM, _dayStartBalanceE);
    public bool TryChangeBalance(BigNumber delta, PlayerController source, ChangeType type)
    {
        if (balance + delta < BigNumber.Zero) return false;
        balance += delta; return true;
    }
    public void SetBalance(BigNumber value, PlayerController source, ChangeType type) => balance = value;
    internal void StartDay() { _dayStartBalanceM = balance.Mantissa; _dayStartBalanceE = balance.Exponent; }
}

/// <summary>The day: Home, then Casino until the timer ends, then DayPhase until the next day. Each third day brings a new quota.</summary>
public sealed class GameManager : NetworkSingleton<GameManager>
{
    public BigNumber currentQuota = BigNumber.FromDouble(1000);
    public GameState state = GameState.MainMenu;
    public int daysPassed;
    private bool _isTransitioning;
    public int NetworkdaysPassed { get => daysPassed; [MethodImpl(MethodImplOptions.NoInlining)] set => daysPassed = value; }
    public void ServerSetScene(GameState next)
    {
        state = next; _isTransitioning = true;
        if (next == GameState.Casino) MoneyManager.Instance.StartDay();
        try { NetworkManager.singleton.ServerChangeScene(next + "Scene"); } finally { _isTransitioning = false; }
    }
    public void EndTimer() => StartCoroutine(OnTimerEnd());
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator OnTimerEnd() { Debug.Log("The casino closes for the day."); state = GameState.DayPhase; yield break; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProgressGame()
    {
        if (state == GameState.Home) ServerSetScene(GameState.Casino);
        else if (state == GameState.Casino) EndTimer();
        else if (state == GameState.DayPhase) { NetworkdaysPassed = daysPassed + 1; if (daysPassed % 3 == 0) ProgressNextQuota(); ServerSetScene(GameState.Home); }
    }
    /// <summary>Pays the quota from team funds, and the quota reward of a tenth of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerPayDebt()
    {
        if (!MoneyManager.Instance.TryChangeBalance(-currentQuota, null, ChangeType.Quota)) { Debug.Log("Team funds cannot pay the quota."); return; }
        MoneyManager.Instance.TryChangeBalance(currentQuota * .1, null, ChangeType.Quota); Debug.Log("Quota paid.");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProgressNextQuota() => currentQuota = BigNumber.FromDouble(Math.Round(currentQuota.ToDouble() * 1.5));
}

[Serializable]
public sealed class SaveData { public double money, dayStartMoney, quota = 1000; public int day; }

/// <summary>Saves to saves/save.json in the game folder.</summary>
public sealed class SaveManager : NetworkSingleton<SaveManager>
{
    private SaveData currentSaveData;
    private bool hasLoadedGame;
    static string Folder => Path.Combine(Application.persistentDataPath, "saves");
    static string FilePath => Path.Combine(Folder, "save.json");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        Directory.CreateDirectory(Folder);
        currentSaveData = File.Exists(FilePath) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(FilePath)) : new SaveData();
        hasLoadedGame = true; Apply();
    }
    void Apply()
    {
        MoneyManager.Instance.balance = BigNumber.FromDouble(currentSaveData.money);
        BigNumber dayStart = BigNumber.FromDouble(currentSaveData.dayStartMoney);
        MoneyManager.Instance.Network_dayStartBalanceM = dayStart.Mantissa; MoneyManager.Instance.Network_dayStartBalanceE = dayStart.Exponent;
        GameManager.Instance.currentQuota = BigNumber.FromDouble(currentSaveData.quota); GameManager.Instance.daysPassed = currentSaveData.day;
    }
    public void SaveGame()
    {
        if (!hasLoadedGame) return;
        currentSaveData.money = MoneyManager.Instance.balance.ToDouble(); currentSaveData.dayStartMoney = MoneyManager.Instance.dayStartBalance.ToDouble();
        currentSaveData.quota = GameManager.Instance.currentQuota.ToDouble(); currentSaveData.day = GameManager.Instance.daysPassed;
        SaveGameDataToFile(currentSaveData);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveGameDataToFile(SaveData saveData)
    {
        try { File.WriteAllText(FilePath, JsonUtility.ToJson(saveData, true)); Debug.Log("Game saved."); }
        catch (Exception e) { Debug.LogError("The game could not be saved: " + e.Message); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCurrentSaveToDefaults() { currentSaveData = new SaveData(); Apply(); SaveGame(); }
    internal void UnloadGame() => hasLoadedGame = false;
}

public sealed class CustomNetworkManager : NetworkManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer() => Debug.Log("Hosting.");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClientConnect() => base.OnClientConnect();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient() => SaveManager.Instance.UnloadGame();
    /// <summary>Players spawn at the elevator's spawn point where the scene has an elevator.</summary>
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        var player = new GameObject("Player " + conn.connectionId, typeof(NetworkIdentity), typeof(PlayerController), typeof(PlayerInteract));
        var spawn = FindAnyObjectByType<ElevatorManager>()?.playerSpawnPosition;
        if (spawn != null) player.transform.position = spawn.position;
        conn.identity = player.GetComponent<NetworkIdentity>(); conn.identity.isLocalPlayer = conn == NetworkServer.localConnection;
        if (conn.identity.isLocalPlayer) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    }
    public override void OnServerSceneChanged(string sceneName) { foreach (var conn in NetworkServer.connections.Values) OnServerAddPlayer(conn); }
}

/// <summary>The game's start: boot to the main menu, host a game from the save, quit back to the menu.</summary>
public static class Game
{
    public static void Boot(string gameFolder)
    {
        // Application.persistentDataPath is assigned here, so saves go under the game folder; in
        // Unity the property is read-only and gives a per-user data folder.
        Application.persistentDataPath = gameFolder; InputEvents.ActiveLayer = InputLayer.World;
        Shader.Load("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap");
        SceneManager.SceneContent = scene =>
        {
            new GameObject("Main Camera", typeof(Camera)); new GameObject("Escape Menu", typeof(EscapeMenu));
            if (scene == "CasinoScene") { var elevator = new GameObject("Elevator", typeof(ElevatorManager)).transform; elevator.position = new Vector3(10, .5f, 20); elevator.rotation = Quaternion.Euler(0, 90, 0); }
        };
        var managers = new GameObject("Game Managers", typeof(CustomNetworkManager), typeof(GameManager), typeof(MoneyManager), typeof(SaveManager));
        UnityEngine.Object.DontDestroyOnLoad(managers); SceneManager.LoadScene("MainMenu");
    }
    public static void Host() { NetworkManager.singleton.StartHost(); SaveManager.Instance.LoadGame(); GameManager.Instance.ServerSetScene(GameState.Casino); }
    public static void QuitToMenu() { NetworkManager.singleton.StopHost(); GameManager.Instance.state = GameState.MainMenu; SceneManager.LoadScene("MainMenu"); }
}
