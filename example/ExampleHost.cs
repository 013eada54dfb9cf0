/*
 * Turns text lines into game actions. The constructor attaches the plugin component before any
 * world object exists. It then builds the game, an item database holding a skeleton trophy, four
 * input buttons, the HUD, minimap, enemy HUD, chat, console and the local player. Run reads a
 * line's first word as the action and the rest as its arguments; actions that need time to pass
 * call Frame, which sets the held keys and advances the engine one 0.1 s step. Skeletons are kept
 * in summon order and named by 1-based number, and bad arguments print the usage without ending
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SkeletonCommander;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// Does the game's and the mod loader's part, no more: makes the world, loads the plugin as BepInEx
/// does, runs one action a line and prints what the game would show.
/// </summary>
public sealed class ExampleHost : IDisposable
{
    /// <summary>
    /// A wait of 1.5 s runs Round(1.5 / 0.1) = 15 frames, and the player's 1 s teleport timer runs
    /// out after about 10 frames.
    /// </summary>
    private const float FrameSeconds = 0.1f;
    /// <summary>
    /// Walk moves the player at most 1 m per frame, so a 2.5 m walk takes steps of 1, 1 and 0.5 m.
    /// </summary>
    private const float WalkStep = 1f;
    private const string Usage = "Usage: limit N | summon [N] | wait S | press KEYS | hover N|none | type TEXT | chat open|close | "
                                 + "walk X Z | teleport X Z | die | peer X Z | hit N D | shield N A S | show | quit";

    // The game's buttons the host's player reads each frame.
    private static readonly (string Name, Key Key)[] Buttons = [("Use", Key.E), ("GPower", Key.F), ("Hide", Key.R), ("Jump", Key.Space)];

    /// <summary>
    /// Holds the plugin component; destroying this object in Unload is what takes the plugin out.
    /// </summary>
    private readonly GameObject _loader = new("BepInEx_Manager");
    private readonly Terminal _console;
    private readonly Chat _chat;
    private readonly Player _player;
    private readonly ItemDrop.ItemData[][] _itemSets;
    // Seeded, so a run is repeatable.
    private readonly System.Random _random = new(1);
    /// <summary>
    /// Entries are never removed, so a skeleton keeps its number after it is destroyed, and Show
    /// then reports it as gone.
    /// </summary>
    private readonly List<Character> _skeletons = [];
    private int _limit = 3;
    /// <summary>
    /// Peer increments this before use, so the local player is 1 and peers get 2, 3 and so on.
    /// </summary>
    private int _players = 1;

    public ExampleHost()
    {
        // The mod loader loads the plugin at start-up, before the world exists.
        _loader.AddComponent<SkeletonCommanderPlugin>();

        new GameObject("Game").AddComponent<Game>();
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // GetItemPrefab finds prefabs by object name, so this one is found as TrophySkeleton.
        var trophy = new GameObject("TrophySkeleton").AddComponent<ItemDrop>();
        trophy.m_itemData = Item("Skeleton trophy", ItemDrop.ItemData.ItemType.Trophy);
        trophy.m_itemData.m_shared.m_icon = new Sprite { name = "TrophySkeleton" };
        db.m_items.Add(trophy.gameObject);
        _itemSets =
        [
            [Item("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon), Item("Shield", ItemDrop.ItemData.ItemType.Shield)],
            [Item("Bow", ItemDrop.ItemData.ItemType.Bow, Attack.AttackType.Projectile)]
        ];

        ZInput.instance = new ZInput();
        foreach ((string name, Key key) in Buttons)
            ZInput.instance.AddButton(name, key);

        var hud = new GameObject("Hud").AddComponent<Hud>();
        hud.m_rootObject = new GameObject("HudRoot", typeof(RectTransform));
        hud.m_healthText = new GameObject("HealthText", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        hud.m_healthBarFast = new GameObject("HealthBarFast").AddComponent<GuiBar>();
        hud.m_healthBarFast.m_bar = (RectTransform)new GameObject("Bar", typeof(RectTransform)).transform;
        hud.m_healthBarFast.m_bar.gameObject.AddComponent<Image>().sprite = new Sprite { name = "bar", border = new Vector4(2f, 2f, 2f, 2f) };

        new GameObject("Minimap").AddComponent<Minimap>();
        new GameObject("EnemyHud").AddComponent<EnemyHud>();
        _chat = new GameObject("Chat").AddComponent<Chat>();
        _console = new GameObject("Console").AddComponent<Terminal>();
        _player = AddPlayer(_players, Vector3.zero);
        Player.m_localPlayer = _player;
    }

    /// <summary>Runs one action; false once the action was quit.</summary>
    public bool Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;

        // A missing argument (IndexOutOfRangeException), a bad number (FormatException), or a bad
        // key name or skeleton number (ArgumentException and its subclasses) ends in the catch
        // below and prints the usage; any other exception is not caught here.
        try
        {
            switch (words[0])
            {
                case "limit":
                    _limit = int.Parse(words[1]);
                    break;
                case "summon":
                    // With no count, one skeleton is summoned; a count of 0 or less summons none.
                    for (int i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--)
                        Summon();
                    break;
                case "wait":
                    for (int i = (int)MathF.Round(Number(words[1]) / FrameSeconds); i > 0; i--)
                        Frame();
                    break;
                case "press":
                    // Holds every key of a plus-joined list, such as E+Space, for one frame; the
                    // names parse as KeyCode regardless of case.
                    Frame(words[1].Split('+').Select(key => Enum.Parse<KeyCode>(key, true)));
                    // Read after that frame, while the keys still count as just pressed.
                    foreach ((string name, _) in Buttons.Where(button => ZInput.GetButtonDown(button.Name)))
                        Console.WriteLine($"button {name}");
                    // The keys come up in the next frame.
                    Frame();
                    break;
                case "hover":
                    // The chosen creature is what GetHoverCreature returns, and EnemyHud reads
                    // that to reset its hover timer.
                    _player.m_hovering = words[1] == "none" ? null : Skeleton(words[1]);
                    break;
                case "type":
                    // Everything after the first "type" is passed on with its spacing, so "type
                    // abc 2" runs " abc 2", and TryRunCommand drops the leading space.
                    _console.TryRunCommand(line.Substring(line.IndexOf("type", StringComparison.Ordinal) + 4));
                    break;
                case "chat":
                    _chat.SetOpen(words[1] switch { "open" => true, "close" => false, _ => throw new FormatException() });
                    break;
                case "walk":
                    Walk(Position(words));
                    break;
                case "teleport":
                    // TeleportTo only starts the teleport; frames then run until IsTeleporting is
                    // false.
                    _player.TeleportTo(Position(words));
                    while (_player.IsTeleporting())
                        Frame();
                    break;
                case "die":
                    // Damage equal to the current health takes it to 0, so the player dies unless
                    // a shield absorbs part of it.
                    _player.Damage(_player.GetHealth());
                    break;
                case "peer":
                    AddPlayer(++_players, Position(words));
                    break;
                case "hit":
                    Skeleton(words[1]).Damage(Number(words[2]));
                    break;
                case "shield":
                    // For example, shield 1 50 10 gives the first skeleton a barrier that absorbs
                    // up to 50 damage and lasts 10 s.
                    Skeleton(words[1]).GetSEMan().AddStatusEffect(new SE_Shield(Number(words[2]), Number(words[3])));
                    break;
                case "show":
                    Show();
                    break;
                case "quit":
                    Unload();
                    return false;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            Console.WriteLine(Usage);
        }

        return true;
    }

    /// <summary>Unloads the plugin as the mod loader does when the game closes.</summary>
    public void Unload() => UnityEngine.Object.DestroyImmediate(_loader);

    public void Dispose() => Engine.DestroyAll();

    private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, Attack.AttackType attack = Attack.AttackType.Horizontal)
        => new() { m_shared = { m_name = name, m_itemType = type, m_attack = new Attack { m_attackType = attack } } };

    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    private static Vector3 Position(string[] words) => new(Number(words[1]), 0f, Number(words[2]));

    /// <summary>
    /// Number 1 is the first summoned skeleton; 0 or a number past the end throws
    /// ArgumentOutOfRangeException, an ArgumentException, so Run prints the usage.
    /// </summary>
    private Character Skeleton(string number) => _skeletons[int.Parse(number) - 1];

    /// <summary>
    /// Both names are set to Player{id}, the name Summon writes into a skeleton's follow value.
    /// </summary>
    private static Player AddPlayer(int id, Vector3 position)
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = id;
        player.m_playerName = player.m_name = $"Player{id}";
        player.transform.position = position;
        return player;
    }

    /// <summary>
    /// Keys that are not passed count as released, because each call replaces the held set; so the
    /// keys held by press come up in the next plain Frame.
    /// </summary>
    private void Frame(IEnumerable<KeyCode>? keys = null)
    {
        ZInput.instance.SetHeldKeys(keys ?? []);
        Engine.RunFrame(FrameSeconds);
    }

    /// <summary>The cast: a skeleton 2 m away that follows the player, then the game's gear and limit.</summary>
    private void Summon()
    {
        // GetPrefabName strips (Clone), so every summon counts as the same kind against the limit.
        var go = new GameObject("Skeleton_Friendly(Clone)");
        // The ZDO values are set before Humanoid is added, because Humanoid reads the seed when it
        // wakes.
        ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_follow, _player.GetPlayerName());
        // Stored as ticks of game time; UnsummonMaxInstances keeps the newest creatures by this
        // value, and BaseAI derives a creature's age from it.
        zdo.Set(ZDOVars.s_spawnTime, TimeSpan.FromSeconds(Time.time).Ticks);
        zdo.Set(ZDOVars.s_maxInstances, _limit);
        // Seeds come from the seeded Random and are at least 1, so each run hands out the same
        // gear sets in the same order.
        zdo.Set(ZDOVars.s_seed, _random.Next(1, int.MaxValue));
        go.transform.position = _player.transform.position + new Vector3(2f, 0f, 0f);
        var skeleton = go.AddComponent<Humanoid>();
        skeleton.m_name = "Skeleton";
        skeleton.m_randomSets = _itemSets;
        go.AddComponent<MonsterAI>().SetFollowTarget(_player.gameObject);
        var tameable = go.AddComponent<Tameable>();
        _skeletons.Add(skeleton);
        skeleton.GiveDefaultItems();
        // With limit 3, the fourth summon keeps the three newest and unsummons the first, which
        // Show then lists as #1 gone.
        tameable.UnsummonMaxInstances(_limit);
        // A cast takes a frame, so each summon has a spawn time of its own.
        Frame();
    }

    private void Walk(Vector3 target)
    {
        // The offset is measured again after each frame, so the loop ends once the player stands
        // on the target.
        for (Vector3 offset = target - _player.transform.position; offset.sqrMagnitude > 0f; offset = target - _player.transform.position)
        {
            float distance = MathF.Sqrt(offset.sqrMagnitude);
            _player.transform.position += offset * (MathF.Min(WalkStep, distance) / distance);
            Frame();
        }
    }

    private void Show()
    {
        Console.WriteLine("HUD:");
        ShowHud(Hud.instance.m_rootObject.transform);
        Console.WriteLine("Pins:");
        foreach (Minimap.PinData pin in Minimap.instance!.m_pins)
            Console.WriteLine($"  {pin.m_name} {pin.m_pos} {pin.m_icon?.name}");
        Console.WriteLine("Skeletons:");
        for (int i = 0; i < _skeletons.Count; i++)
        {
            Character skeleton = _skeletons[i];
            if (skeleton == null)
            {
                Console.WriteLine($"  #{i + 1} gone");
                continue;
            }

            Transform? glow = skeleton.transform.Find("SkeletonCommander_Glow");
            Light? light = glow != null ? glow.GetComponent<Light>() : null;
            string glowText = light != null ? $"glow {ColorUtility.ToHtmlStringRGB(light.color)} {light.intensity:0.0} {light.range:0.0} m at {glow!.localPosition.y:0.0} m up" : "no glow";
            // A skeleton with no hud entry, or a hidden one, prints no health bar; the colour
            // shown is that of the friendly bar.
            string bar = EnemyHud.instance!.IsShown(skeleton, out Color color) ? $"health bar {ColorUtility.ToHtmlStringRGB(color)}" : "no health bar";
            Console.WriteLine($"  #{i + 1} {skeleton.transform.position} {skeleton.GetHealth():0} HP, {glowText}, {bar}");
        }

        Character? hovered = _player.GetHoverCreature();
        Console.WriteLine("Hover: " + (hovered != null ? Plain(hovered.GetComponent<Tameable>().GetHoverText()) : "nothing"));
        Console.WriteLine("Chat: " + (_chat.IsVisible() ? "shown" : "hidden"));
    }

    // Draws the HUD as text: each active text, and each bar's fill and colour.
    private static void ShowHud(Transform parent)
    {
        // Only active children are visited, so an inactive object hides its whole subtree.
        foreach (Transform child in parent.Children.Where(c => c.gameObject.activeSelf))
        {
            if (child.GetComponent<TMP_Text>() is { } text)
                Console.WriteLine("  " + Plain(text.text).Replace("\n", "\n  "));
            if (child.name == "Fill")
                Console.WriteLine($"  [bar {((RectTransform)child).anchorMax.x:P0} {ColorUtility.ToHtmlStringRGB(child.GetComponent<Image>().color)}]");
            ShowHud(child);
        }
    }

    // Rich-text tags are drawn, not shown.
    private static string Plain(string text) => Regex.Replace(text, "<[^>]+>", "");
}
