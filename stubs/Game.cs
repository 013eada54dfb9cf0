// Stand-in for the game's own classes (global namespace, named as the plugin calls them), which
// can't be had here: only the members the plugin, the example host and the tests call, doing the
// game's part plainly. Every method the plugin patches is NoInlining, so no patch is bypassed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = [];

    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public Action? m_onDeath;
    private readonly SEMan m_seman = new();
    private bool m_dead;

    protected virtual void Awake() => s_characters.Add(this);

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_health / m_maxHealth;
    public string GetHoverName() => m_name;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    /// <summary>A shield takes the damage first; at 0 health the character dies.</summary>
    public void Damage(float damage)
    {
        if (m_dead)
            return;

        foreach (SE_Shield shield in m_seman.GetStatusEffects().OfType<SE_Shield>())
            damage = shield.Absorb(damage);
        m_health = Mathf.Max(0f, m_health - damage);
        if (m_health <= 0f)
            OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_onDeath?.Invoke();
        Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    /// <summary>The item sets a new creature picks one of, by its seed.</summary>
    public ItemDrop.ItemData[][] m_randomSets = [];
    private readonly Inventory m_inventory = new();
    private int m_seed;

    protected override void Awake()
    {
        base.Awake();
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null)
            m_seed = nview.GetZDO().GetInt(ZDOVars.s_seed);
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        if (m_randomSets.Length == 0)
            return;

        foreach (ItemDrop.ItemData item in m_randomSets[new System.Random(m_seed).Next(m_randomSets.Length)])
            m_inventory.AddItem(item);
    }

    // Nothing is equipped apart from the inventory here, so there is nothing to take off.
    public void UnequipAllItems()
    {
    }
}

public class Player : Humanoid
{
    private const float TeleportSeconds = 1f;

    public static Player? m_localPlayer;
    private static readonly List<Player> s_players = [];

    public long m_playerID;
    public string m_playerName = "";
    public Character? m_hovering;
    private float m_teleportTimer = -1f;
    private Vector3 m_teleportTarget;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    protected override void Update()
    {
        base.Update();
        // The player arrives when the teleport's loading is done.
        if (m_teleportTimer >= 0f && (m_teleportTimer -= Time.deltaTime) < 0f)
            transform.position = m_teleportTarget;
    }

    public static List<Player> GetAllPlayers() => s_players;

    private bool TakeInput() => Chat.instance == null || !Chat.instance.HasFocus();

    public Character? GetHoverCreature() => m_hovering;
    public bool IsTeleporting() => m_teleportTimer >= 0f;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    /// <summary>
    /// The amount is ignored and the text goes to standard output; the game shows it on its message
    /// HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null)
        => Console.WriteLine($"[{type}] {msg}" + (icon != null ? $" (icon {icon.name})" : ""));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos)
    {
        if (IsTeleporting())
            return false;

        m_teleportTarget = pos;
        m_teleportTimer = TeleportSeconds;
        return true;
    }

    /// <summary>The player respawns at the custom spawn point, else at home, with full health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_onDeath?.Invoke();
        PlayerProfile profile = Game.instance!.GetPlayerProfile();
        transform.position = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
        m_health = m_maxHealth;
    }
}

public class Tameable : MonoBehaviour
{
    public string m_maxSummonReached = "Maximum number of summons reached";
    private ZNetView m_nview = null!;
    private MonsterAI m_monsterAI = null!;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview.Register("RPC_UnSummon", RPC_UnSummon);
    }

    /// <summary>Toggles: a creature following the user stays, any other starts following them.</summary>
    public void Command(Player user, bool message)
    {
        // The message flag is ignored here; the game's command shows the user a follow or stay
        // message when it is set.
        ZDO zdo = m_nview.GetZDO();
        bool follow = zdo.GetString(ZDOVars.s_follow) != user.GetPlayerName();
        zdo.Set(ZDOVars.s_follow, follow ? user.GetPlayerName() : "");
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
    }

    /// <summary>Unsummons the oldest creatures of this kind beyond the limit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnsummonMaxInstances(int maxInstances)
    {
        string prefab = Utils.GetPrefabName(gameObject);
        foreach (Character excess in Character.GetAllCharacters()
                     .Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                     .OrderByDescending(c => c.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_spawnTime))
                     .Skip(maxInstances).ToList())
            excess.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(GetComponent<Character>().GetHoverName());

    private void RPC_UnSummon(long sender) => Destroy(gameObject);
}

public class BaseAI : MonoBehaviour
{
    public TimeSpan GetTimeSinceSpawned()
        => TimeSpan.FromSeconds(Time.time) - new TimeSpan(GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_spawnTime));
}

public class MonsterAI : BaseAI
{
    private const float FollowDistance = 2f;

    private GameObject? m_follow;

    public GameObject? GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject? target) => m_follow = target;

    // A follower keeps up with its target, coming to 2 m of it once it is over 3 m away.
    private void Update()
    {
        if (m_follow == null)
            return;

        Vector3 offset = transform.position - m_follow.transform.position;
        offset.y = 0f;
        float distance = MathF.Sqrt(offset.sqrMagnitude);
        if (distance > FollowDistance + 1f)
            transform.position = m_follow.transform.position + offset * (FollowDistance / distance);
    }
}

public class ZDO
{
    /// <summary>The session id of the peer that simulates the object; 0 is nobody.</summary>
    public long m_owner;
    private readonly Dictionary<int, object> m_values = [];

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object? value) && value is T typed ? typed : defaultValue;

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => GetLong(key.GetHashCode(), defaultValue);
    public void Set(int hash, object value) => m_values[hash] = value;
    public void Set(string key, object value) => Set(key.GetHashCode(), value);
    public bool HasOwner() => m_owner != 0L;
}

public static class ZDOVars
{
    /// <summary>
    /// string.GetHashCode is randomized per process in .NET, so these keys agree only within one
    /// run; the game hashes these names with a stable hash of its own, so every peer gets the same
    /// keys.
    /// </summary>
    public static readonly int s_follow = "follow".GetHashCode();
    public static readonly int s_spawnTime = "spawntime".GetHashCode();
    public static readonly int s_maxInstances = "MaxInstances".GetHashCode();
    public static readonly int s_seed = "seed".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>This peer's session id.</summary>
    public const long LocalSession = 1L;

    private readonly ZDO m_zdo = new() { m_owner = LocalSession };
    private readonly Dictionary<string, Action<long>> m_rpcs = [];

    public bool IsValid() => this != null;
    public bool IsOwner() => m_zdo.m_owner == LocalSession;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo.m_owner = LocalSession;
    public void Register(string method, Action<long> handler) => m_rpcs[method] = handler;

    // One process holds every peer here, so a call to anybody reaches this object's handler.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // The parameters are never passed on: a handler here takes only the sender, while the
        // game's handlers also receive the call's arguments.
        if (m_rpcs.TryGetValue(method, out Action<long>? handler))
            handler(LocalSession);
    }
}

public static class ZNetScene
{
    private const float ZoneSize = 64f;
    private const int ActiveArea = 2;

    /// <summary>The simulated area: the reference point's zone and the ring of zones around it.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
        => Math.Abs(Zone(point.x) - Zone(refPoint.x)) < ActiveArea && Math.Abs(Zone(point.z) - Zone(refPoint.z)) < ActiveArea;

    private static int Zone(float coordinate) => (int)MathF.Floor((coordinate + ZoneSize / 2f) / ZoneSize);
}

public class Minimap : MonoBehaviour
{
    public static Minimap? instance;

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name = "";
        public Vector3 m_pos;
        public Sprite? m_icon;
    }

    public readonly List<PinData> m_pins = [];
    // Set when the pins must be drawn again, which the map's drawing (not stood in for here) reads.
#pragma warning disable CS0414
    private bool m_pinUpdateRequired;
#pragma warning restore CS0414

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        // The save and isChecked flags are ignored, and the icon is a new sprite named after the
        // type; the game takes the icon from its own per-type icon list and keeps both flags on
        // the pin.
        var pin = new PinData { m_name = name, m_pos = pos, m_icon = new Sprite { name = "mapicon_" + type } };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleEvent> s_commands = [];

    public class ConsoleCommand
    {
        /// <summary>
        /// The description and options fetcher are dropped; the game's command keeps them for its
        /// help text and completion.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, Func<List<string>>? optionsFetcher = null)
            => s_commands[command.ToLowerInvariant()] = action;
    }

    public class ConsoleEventArgs(string[] args, Terminal context)
    {
        public Terminal Context { get; } = context;
        public int Length => args.Length;
        public string this[int i] => args[i];
    }

    public void AddString(string text) => Console.WriteLine($"[{name}] {text}");

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
            return;

        if (s_commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleEvent? command))
            command(new ConsoleEventArgs(args, this));
        else
            AddString("Unknown command " + args[0]);
    }
}

public class Chat : Terminal
{
    private const float ShowSeconds = 10f;

    public static Chat? instance;
    private bool m_open;
    private float m_hideTimer = ShowSeconds;

    private void Awake() => instance = this;

    private void Update() => m_hideTimer += Time.deltaTime;

    public bool HasFocus() => m_open;

    public void SetOpen(bool open)
    {
        m_open = open;
        m_hideTimer = 0f;
    }

    /// <summary>Chat shows while open and fades 10 s after.</summary>
    public bool IsVisible() => m_open || m_hideTimer < ShowSeconds;
}

public class Hud : MonoBehaviour
{
    public static Hud instance = null!;
    public GameObject m_rootObject = null!;
    public TMP_Text m_healthText = null!;
    public GuiBar m_healthBarFast = null!;

    private void Awake() => instance = this;
}

public class GuiBar : MonoBehaviour
{
    public RectTransform? m_bar;
    /// <summary>The bar's own colour.</summary>
    public Color m_color = Color.white;
    private Color? m_customColor;

    public Color GetColor() => m_customColor ?? m_color;
    public void SetColor(Color color) => m_customColor = color;
    public void ResetColor() => m_customColor = null;
}

public class EnemyHud : MonoBehaviour
{
    private const float MaxShowDistance = 10f;
    private const float HoverShowSeconds = 5f;

    public static EnemyHud? instance;
    private Vector3 m_refPoint;
    private readonly Dictionary<Character, HudData> m_huds = [];

    private class HudData
    {
        public GameObject m_gui = null!;
        public GuiBar m_healthFast = null!;
        public GuiBar m_healthFastFriendly = null!;
        public float m_hoverTimer;
        public bool m_shown;
    }

    private void Awake() => instance = this;

    private void Update()
    {
        Player? player = Player.m_localPlayer;
        if (player == null)
            return;

        m_refPoint = player.transform.position;
        UpdateHuds(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
        => isVisible && Vector3.Distance(c.transform.position, m_refPoint) <= MaxShowDistance;

    /// <summary>The hud is shown and its bar's colour; false when it has no hud or hides it.</summary>
    public bool IsShown(Character c, out Color barColor)
    {
        bool shown = m_huds.TryGetValue(c, out HudData? hud) && hud.m_shown;
        barColor = shown ? hud!.m_healthFastFriendly.GetColor() : default;
        return shown;
    }

    // A hud is kept for each creature that passes TestShow, and shown for 5 s after it was last hovered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c is not Player && !m_huds.ContainsKey(c) && TestShow(c, true))
            {
                var gui = new GameObject("EnemyHudGui");
                m_huds[c] = new HudData { m_gui = gui, m_healthFast = gui.AddComponent<GuiBar>(), m_healthFastFriendly = gui.AddComponent<GuiBar>() };
            }
        }

        foreach ((Character c, HudData hud) in m_huds.ToList())
        {
            if (c == null || c.IsDead() || !TestShow(c, true))
            {
                Destroy(hud.m_gui);
                m_huds.Remove(c!);
                continue;
            }

            hud.m_hoverTimer = player.GetHoverCreature() == c ? 0f : hud.m_hoverTimer + dt;
            hud.m_shown = hud.m_hoverTimer < HoverShowSeconds;
        }
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB? instance;
    public List<GameObject> m_items = [];

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name)!;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Trophy }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Attack? m_attack;
            public Sprite? m_icon;
        }

        public SharedData m_shared = new();

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow;

        public Sprite? GetIcon() => m_shared.m_icon;
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    public AttackType m_attackType;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = [];

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public void RemoveAll() => m_inventory.Clear();
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = [];

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void AddStatusEffect(StatusEffect effect) => m_statusEffects.Add(effect);

    // Effects age each frame and go when their time is up.
    internal void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects)
            effect.m_time += dt;
        m_statusEffects.RemoveAll(effect => effect.GetRemaningTime() <= 0f);
    }
}

public class StatusEffect(float ttl)
{
    public float m_ttl = ttl;
    public float m_time;

    public float GetRemaningTime() => m_ttl - m_time;
}

/// <summary>A barrier that takes damage until its capacity is used up.</summary>
public class SE_Shield(float absorbDamage, float ttl) : StatusEffect(ttl)
{
    private float m_totalAbsorbDamage = absorbDamage;
    private float m_damage;

    /// <summary>Returns the damage left over once the barrier took what it could.</summary>
    public float Absorb(float damage)
    {
        float taken = Mathf.Min(damage, Mathf.Max(0f, m_totalAbsorbDamage - m_damage));
        m_damage += taken;
        return damage - taken;
    }
}

public class Localization
{
    public static Localization instance { get; } = new();

    // Texts are shown as they are here.
    public string Localize(string text) => text;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public class Game : MonoBehaviour
{
    public static Game? instance;
    private readonly PlayerProfile m_playerProfile = new();

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public Vector3 m_homePoint;
    public Vector3? m_customSpawnPoint;

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint.GetValueOrDefault();
    public Vector3 GetHomePoint() => m_homePoint;
}

public class ZInput
{
    public static ZInput instance = null!;

    public class ButtonDef(InputAction buttonAction)
    {
        public InputAction ButtonAction { get; } = buttonAction;
    }

    private readonly Dictionary<string, ButtonDef> m_buttons = [];
    private HashSet<Key> m_held = [];
    private HashSet<Key> m_pressed = [];
    private HashSet<Key> m_released = [];

    public void AddButton(string name, Key key) => m_buttons[name] = new ButtonDef(new InputAction([new KeyControl(key)]));

    public ButtonDef GetButtonDef(string name) => m_buttons.GetValueOrDefault(name)!;

    /// <summary>Sets the keys held this frame: new ones went down, missing ones came up.</summary>
    public void SetHeldKeys(IEnumerable<KeyCode> keys)
    {
        HashSet<Key> held = [];
        foreach (KeyCode keyCode in keys)
        {
            if (TryKeyCodeToKey(keyCode, out Key key))
                held.Add(key);
        }

        m_pressed = [.. held.Except(m_held)];
        m_released = [.. m_held.Except(held)];
        m_held = held;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => AnyKeyOf(name, input => input.m_pressed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => AnyKeyOf(name, input => input.m_held);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => AnyKeyOf(name, input => input.m_released);

    public static bool GetKeyDown(KeyCode key) => instance != null && TryKeyCodeToKey(key, out Key k) && instance.m_pressed.Contains(k);

    public static bool GetKey(KeyCode key) => instance != null && TryKeyCodeToKey(key, out Key k) && instance.m_held.Contains(k);

    private static bool AnyKeyOf(string name, Func<ZInput, HashSet<Key>> keys)
        => instance?.GetButtonDef(name) is { } def && def.ButtonAction.controls.OfType<KeyControl>().Any(c => keys(instance).Contains(c.keyCode));

    // Mouse buttons have no keyboard key.
    private static bool TryKeyCodeToKey(KeyCode keyCode, out Key key) => Enum.TryParse(keyCode.ToString(), out key);
}
