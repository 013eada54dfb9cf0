/*
 * Runs the skeleton plugin. Awake moves an old config file into place, binds every setting,
 * registers the commands and applies the Harmony patches. Update reads the hotkeys every frame and
 * runs a full scan every half second. The scan finds the local player's skeletons, dismisses those
 * that are too far away or over the summon limit, and rebuilds the static Owned set that IsOwned
 * reads. It then syncs one minimap pin, one glow light and one death hook per skeleton and
 * refreshes the HUD. OnDestroy removes the pins, the HUD and the glows and undoes the patches.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SkeletonCommander;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public partial class SkeletonCommanderPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Ref accessors into private game fields; the returned ref can be assigned, as the scan does
    /// to force a pin refresh and the List hotkey does to reset the chat hide timer.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
    private static readonly AccessTools.FieldRef<Chat, float> ChatHideTimer = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");
    /// <summary>
    /// Calls the player's private TakeInput method so hotkeys are only read while it reports that
    /// the player takes input.
    /// </summary>
    private static readonly System.Func<Player, bool> PlayerTakesInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    public const string PluginGuid = "quavilio.valheim.skeletoncommander";
    public const string PluginName = "Skeleton Commander";
    public const string PluginVersion = "1.9.1";
    /// <summary>
    /// Tried in this order when the current config file is missing; the first one found is moved
    /// into place.
    /// </summary>
    private static readonly string[] OldConfigFileNames = ["bramerio.valheim.skeletoncommander.cfg", "bramerio.valheim.skeletontracker.cfg"];

    /// <summary>
    /// Seconds between full scans. Hotkeys are still checked every frame.
    /// </summary>
    private const float ScanInterval = 0.5f;
    private const string PinIconItem = "TrophySkeleton";
    private const string PinNameFollowing = "Skeleton";
    private const string PinNameStaying = "Skeleton (staying)";
    /// <summary>
    /// The glow is found again by this child name on each scan, so the name must not clash with
    /// other children of a skeleton.
    /// </summary>
    private const string GlowObjectName = "SkeletonCommander_Glow";

    internal static ConfigEntry<KeyboardShortcut> FollowKey = null!;
    internal static ConfigEntry<KeyboardShortcut> StayKey = null!;
    internal static ConfigEntry<KeyboardShortcut> DismissKey = null!;
    internal static ConfigEntry<KeyboardShortcut> ListKey = null!;

    internal static ConfigEntry<bool> ShowCounter = null!;
    internal static ConfigEntry<bool> ShowDetails = null!;
    internal static ConfigEntry<bool> ShowStateSummary = null!;
    internal static ConfigEntry<bool> ShowTeam = null!;
    internal static ConfigEntry<bool> ShowName = null!;
    internal static ConfigEntry<bool> ShowWeapon = null!;
    internal static ConfigEntry<bool> ShowHealth = null!;
    internal static ConfigEntry<bool> ShowDistance = null!;
    internal static ConfigEntry<bool> ShowState = null!;
    internal static ConfigEntry<bool> ShowShield = null!;
    internal static ConfigEntry<float> CounterPositionY = null!;
    internal static ConfigEntry<float> HudFontSize = null!;
    internal static ConfigEntry<HudStyle> Style = null!;
    internal static ConfigEntry<bool> HealthBars = null!;
    internal static ConfigEntry<float> HealthBarDistance = null!;
    internal static ConfigEntry<bool> HealthBarColors = null!;
    internal static ConfigEntry<bool> GlowEnabled = null!;
    internal static ConfigEntry<Color> GlowColor = null!;
    internal static ConfigEntry<float> GlowIntensity = null!;
    internal static ConfigEntry<float> GlowRange = null!;

    internal static ConfigEntry<bool> DeathNotifications = null!;

    internal static ConfigEntry<bool> TeamEnabled = null!;
    internal static ConfigEntry<TeamSlot>[] TeamSlots = null!;
    internal static ConfigEntry<bool> DismissWeakest = null!;
    internal static ConfigEntry<float> DismissBeyondDistance = null!;
    internal static ConfigEntry<bool> KeepNearOtherPlayers = null!;

    private Harmony? _harmony = null;
    /// <summary>
    /// Rebuilt by every scan. After a scan it holds only the kept skeletons, in the order the
    /// finder returned them, and that order sets the #1, #2 numbering in the HUD.
    /// </summary>
    private readonly List<Character> _skeletons = [];
    /// <summary>
    /// Each skeleton's current pin. The pin name records whether the skeleton was following or
    /// staying when the pin was made.
    /// </summary>
    private readonly Dictionary<Character, Minimap.PinData> _pins = [];
    /// <summary>
    /// Scratch list reused by RemoveStalePins so that entries are not removed from the dictionary
    /// while it is being enumerated.
    /// </summary>
    private readonly List<Character> _stale = [];
    /// <summary>
    /// Skeletons whose m_onDeath already has our handler, so each one is subscribed only once.
    /// </summary>
    private readonly HashSet<Character> _deathHooked = [];
    private readonly SkeletonHud _hud = new();
    private Minimap? _minimap = null;
    private Sprite? _pinIcon = null;
    private float _timer = 0;
    /// <summary>
    /// Static so the static IsOwned can read it. It only changes on a scan, so it can lag the world
    /// by up to half a second.
    /// </summary>
    private static readonly HashSet<Character> Owned = [];

    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Whether the character is one of the local player's skeletons, as found by the regular scan.
    /// </summary>
    internal static bool IsOwned(Character? character) => character != null && Owned.Contains(character);

    private void Awake()
    {
        Log = Logger;
        // Runs before any Bind so the moved file's values are loaded and the binds below read them
        // instead of writing defaults.
        MigrateOldConfigFile();

        FollowKey = Config.Bind("Hotkeys", "Follow", new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt), "Skeletons follow you (like /sk follow). When aiming at one of your skeletons, affects only that one.");
        StayKey = Config.Bind("Hotkeys", "Stay", new KeyboardShortcut(KeyCode.G, KeyCode.LeftAlt), "Skeletons stay in place (like /sk stay). When aiming at one of your skeletons, affects only that one.");
        DismissKey = Config.Bind("Hotkeys", "Dismiss", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt), "Dismisses skeletons (like /sk dismiss). When aiming at one of your skeletons, affects only that one.");
        ListKey = Config.Bind("Hotkeys", "List", new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt), "Lists your skeletons in chat (like /sk list).");

        TeamEnabled = Config.Bind("Summon", "TeamEnabled", true, "Gives new summons the weapons set by TeamSlot1-4. Off: skeletons get random weapons as in the base game.");
        // Indexed Select makes keys TeamSlot1 to TeamSlot4 with defaults sword and shield, bow,
        // sword and shield, bow; slot i+1 applies once the summon limit reaches i+1.
        TeamSlots = new[] { TeamSlot.SwordAndShield, TeamSlot.Bow, TeamSlot.SwordAndShield, TeamSlot.Bow }
            .Select((value, i) => Config.Bind("Summon", $"TeamSlot{i + 1}", value, $"Weapons of team member {i + 1}, used from a summon limit of {i + 1} (Dead Raiser upgrade level). " +
                                                                                   "New summons get the weapon the team is missing; Random accepts any weapon. Already summoned skeletons keep their weapons."))
            .ToArray();
        DismissWeakest = Config.Bind("Summon", "DismissWeakest", true, "Over the summon limit, the skeleton with the least HP is dismissed (the oldest on a tie), so a new summon replaces it with the weapon its team slot needs. Off: the oldest is dismissed as in the base game.");
        DismissBeyondDistance = Config.Bind("Summon", "DismissBeyondDistance", 100f,
            new ConfigDescription("Skeletons farther away than this (in meters) from you, and from other players with KeepNearOtherPlayers, are dismissed, also when you teleport or die far from them. " +
                                  "Skeletons left in an unloaded area would otherwise not count toward the summon limit. Skeletons leaving the area the game simulates around you (which depends on the Simulation distance graphics setting) are dismissed even when closer.",
                new AcceptableValueRange<float>(20f, 120f)));
        KeepNearOtherPlayers = Config.Bind("Summon", "KeepNearOtherPlayers", true, "Far skeletons are kept while another player is near them, so they keep fighting alongside that player (e.g. after you die). " +
                                                                                   "They don't count toward your summon limit while you are away; when you come back to more skeletons than your limit, the extra ones are dismissed. " +
                                                                                   "Off: far skeletons are dismissed even when other players are near them.");
        DeathNotifications = Config.Bind("Notifications", "Death", true, "On-screen message when one of your skeletons dies.");

        ShowCounter = Config.Bind("HUD", "ShowCounter", true, "Shows the skeleton counter below the minimap.");
        ShowDetails = Config.Bind("HUD", "ShowDetails", true, "Lists each skeleton below the counter: name, weapon, health, distance and whether it follows you.");
        ShowStateSummary = Config.Bind("HUD", "ShowStateSummary", true, "Shows how many skeletons are following you and how many are staying next to the counter.");
        ShowTeam = Config.Bind("HUD", "ShowTeam", true, "Shows how many skeletons of each type your team (Summon.TeamSlot1-4) has and wants.");
        ShowName = Config.Bind("HUD", "ShowName", true, "Shows each skeleton's name in the detailed list.");
        ShowWeapon = Config.Bind("HUD", "ShowWeapon", true, "Shows each skeleton's weapon in the detailed list.");
        ShowHealth = Config.Bind("HUD", "ShowHealth", true, "Shows each skeleton's health in the detailed list.");
        ShowDistance = Config.Bind("HUD", "ShowDistance", true, "Shows each skeleton's distance from you in the detailed list.");
        ShowState = Config.Bind("HUD", "ShowState", true, "Shows whether each skeleton is following you or staying in the detailed list.");
        ShowShield = Config.Bind("HUD", "ShowShield", true, "Shows the barrier from the Staff of Protection (how much is left and for how long) in the detailed list.");
        CounterPositionY = Config.Bind("HUD", "CounterPositionY", 0.30f, new ConfigDescription("Vertical counter position as a fraction of screen height (0 = top, 1 = bottom).", new AcceptableValueRange<float>(0f, 1f)));
        HudFontSize = Config.Bind("HUD", "FontSize", 18f, new ConfigDescription("Font size of the skeleton counter and list; the whole box scales with it.", new AcceptableValueRange<float>(10f, 40f)));
        Style = Config.Bind("HUD", "Style", HudStyle.Bars, "How the detailed list shows each skeleton: Bars (a panel with an HP bar per skeleton) or Text (one line each).");
        HealthBars = Config.Bind("HealthBars", "AlwaysShow", true, "Health bars above your skeletons' heads are always visible.");
        HealthBarDistance = Config.Bind("HealthBars", "MaxDistance", 40f, new ConfigDescription("Maximum distance (m) at which skeleton health bars are shown.", new AcceptableValueRange<float>(10f, 100f)));
        HealthBarColors = Config.Bind("HealthBars", "ColorByHealth", true, "Colors skeleton health bars by HP: green > 60%, yellow > 30%, red below.");
        GlowEnabled = Config.Bind("Glow", "Enabled", true, "Subtle glow around your skeletons.");
        GlowColor = Config.Bind("Glow", "Color", new Color(0.40f, 0.85f, 1.00f, 1f), "Glow color (RGBA, hex).");
        GlowIntensity = Config.Bind("Glow", "Intensity", 1.2f, new ConfigDescription("Glow brightness.", new AcceptableValueRange<float>(0f, 5f)));
        GlowRange = Config.Bind("Glow", "Range", 3f, new ConfigDescription("Glow range (m).", new AcceptableValueRange<float>(0.5f, 10f)));

        SkeletonCommands.Register();

        // Applied last, so every ConfigEntry field above is already assigned when patched code
        // runs.
        _harmony = Harmony.CreateAndPatchAll(typeof(SkeletonPatches), PluginGuid);
    }

    private void Update()
    {
        // Runs before the timer check because a key-down only shows in the frame it happens, which
        // is usually not a scan frame.
        HandleHotkeys();

        _timer += Time.deltaTime;
        if (_timer < ScanInterval)
        {
            return;
        }

        // Reset to zero rather than reduced by the interval, so any overshoot is dropped; after a
        // 0.52 s wait, the next scan still needs another full 0.5 s.
        _timer = 0f;

        Minimap? minimap = Minimap.instance;
        Player? player = Player.m_localPlayer;

        if (minimap != _minimap)
        {
            // A new minimap (new world/scene) has no pins left from us.
            RemoveAllPins();
            // RemoveAllPins removes pins through _minimap, so it has to run before _minimap is
            // replaced, while the field still points at the minimap that holds them.
            _minimap = minimap;
        }

        if (minimap == null || player == null)
        {
            // With no minimap or no local player, for example outside a world, all tracking is
            // cleared and the HUD is hidden.
            RemoveAllPins();
            _skeletons.Clear();
            Owned.Clear();
            _hud.Hide();
            return;
        }

        // Skeletons of the local player, each one once.
        SummonedSkeletons.FindOwned(player, _skeletons);

        // Skeletons left far away (e.g. you teleported or died there) are dismissed; those near
        // other players may be kept. Skipped while teleporting, as the last position is the old
        // one until the move finishes.
        if (!player.IsTeleporting())
        {
            DismissFarSkeletons(player, player.transform.position, _skeletons);
        }

        // Skeletons beyond the summon limit are dismissed; those it dismisses leave the list too.
        List<Character> counted = _skeletons.FindAll(skeleton => CountsTowardLimit(skeleton, player));
        // Only skeletons within range of the player are passed in, so skeletons kept far away near
        // other players never cause a nearby one to be dismissed.
        DismissOverLimit(player, counted);
        // Drops the skeletons that DismissExcess took out of counted. Example: limit 3, five
        // skeletons near you and one far one kept near a friend. Two are removed from counted, so
        // those two leave _skeletons, while the far one stays because it never counted.
        _skeletons.RemoveAll(skeleton => CountsTowardLimit(skeleton, player) && !counted.Contains(skeleton));

        Owned.Clear();
        // Rebuilt after the dismissals, so hotkeys and IsOwned only target skeletons that remain.
        Owned.UnionWith(_skeletons);

        // Destroyed Unity objects compare equal to null, so dead skeletons are pruned here and the
        // set does not keep growing.
        _deathHooked.RemoveWhere(c => c == null);
        int following = 0;
        foreach (Character? skeleton in _skeletons)
        {
            bool isFollowing = SummonedSkeletons.IsFollowing(skeleton, player);
            if (isFollowing)
            {
                following++;
            }

            UpdatePin(minimap, skeleton, isFollowing);
            UpdateGlow(skeleton);

            // Add returns false for an already hooked skeleton, so each skeleton gets one handler.
            // The lambda captures that skeleton for the death message.
            if (_deathHooked.Add(skeleton))
            {
                skeleton.m_onDeath += () => OnSkeletonDied(skeleton);
            }
        }

        // Runs after every kept skeleton has had its pin updated, so only pins of skeletons
        // missing from Owned are removed.
        RemoveStalePins(minimap);

        // Force the minimap to refresh pin positions.
        PinUpdateRequired(minimap) = true;

        UpdateHud(player, following);
    }

    /// <summary>Follow/Stay/Dismiss target the skeleton the mouse hovers (the whole group otherwise).</summary>
    private void HandleHotkeys()
    {
        Player? player = Player.m_localPlayer;
        if (player == null || !PlayerTakesInput(player))
        {
            return;
        }

        // A hovered creature that is not one of ours is ignored, and the null target makes the
        // command act on the whole group.
        Character? hovered = player.GetHoverCreature();
        Character? target = IsOwned(hovered) ? hovered : null;

        // The else-if chain runs at most one action per frame; if several hotkeys fire together,
        // Follow wins, then Stay, then Dismiss, then List.
        if (IsPressed(FollowKey.Value))
        {
            ShowMessage(player, SkeletonCommands.Follow(player, target));
        }
        else if (IsPressed(StayKey.Value))
        {
            ShowMessage(player, SkeletonCommands.Stay(player, target));
        }
        else if (IsPressed(DismissKey.Value))
        {
            ShowMessage(player, SkeletonCommands.Dismiss(player, target));
        }
        else if (IsPressed(ListKey.Value) && Chat.instance != null)
        {
            SkeletonCommands.List(Chat.instance, player);
            ChatHideTimer(Chat.instance) = 0f; // keep the result visible even when chat is closed
        }
    }

    /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
    private static bool IsPressed(KeyboardShortcut shortcut)
    {
        // A shortcut with no main key is disabled.
        return shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(ZInput.GetKey);
    }

    /// <summary>Moves an existing config file from the era before the GUID rename.</summary>
    private void MigrateOldConfigFile()
    {
        // Migration only happens when the current file is missing, so an existing config is never
        // overwritten.
        if (File.Exists(Config.ConfigFilePath))
        {
            return;
        }

        foreach (string oldName in OldConfigFileNames)
        {
            string oldPath = Path.Combine(Paths.ConfigPath, oldName);
            if (File.Exists(oldPath))
            {
                File.Move(oldPath, Config.ConfigFilePath);
                // Reload makes Config read the moved file's contents, which were not present when
                // Config was created.
                Config.Reload();
                return;
            }
        }
    }

    private static void ShowMessage(Player player, string text)
    {
        player.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>
    /// A new sequence on each read, in the order Follow, Stay, Dismiss, List. HotkeyInputBlocker
    /// walks it to work out which keys to block.
    /// </summary>
    internal static IEnumerable<ConfigEntry<KeyboardShortcut>> Hotkeys =>
    [
        FollowKey,
        StayKey,
        DismissKey,
        ListKey
    ];

    /// <summary>Hotkey hint for the hover card; empty while the hotkeys are disabled.</summary>
    internal static string GetHoverHints()
    {
        // Each hint begins with its own newline, so disabled hotkeys add nothing and the result is
        // empty when all three are disabled.
        return HoverHint(FollowKey.Value, "Follow") +
               HoverHint(StayKey.Value, "Stay") +
               HoverHint(DismissKey.Value, "Dismiss");
    }

    private static string HoverHint(KeyboardShortcut key, string action)
    {
        if (key.MainKey == KeyCode.None)
        {
            return "";
        }

        // Joins modifier and main key names. For example, LeftAlt with F becomes "LeftAlt + F",
        // shown as "[LeftAlt + F] Follow".
        string combo = string.Join(" + ", key.Modifiers.Concat(new[] { key.MainKey }));
        return "\n[<color=yellow><b>" + combo + "</b></color>] " + action;
    }

    private void UpdateHud(Player player, int following)
    {
        // Hidden when the counter is off or there is no skeleton, even if detail options are on.
        if (!ShowCounter.Value || _skeletons.Count == 0)
        {
            _hud.Hide();
            return;
        }

        StringBuilder text = new();
        text.Append($"<align=center>Skeletons: {_skeletons.Count}");
        if (ShowStateSummary.Value)
        {
            // Staying is the remainder. For example, four skeletons with three following shows "3
            // following, 1 staying".
            text.Append($"  ({following} following, {_skeletons.Count - following} staying)");
        }
        text.Append("</align>");

        if (ShowTeam.Value && TeamEnabled.Value)
        {
            text.Append("\n<align=center><size=80%>" + SkeletonLoadouts.DescribeTeam(_skeletons) + "</size></align>");
        }

        // Stays null unless details are on in Bars style; the HUD then gets only the text lines.
        List<SkeletonFrameData>? frames = null;
        if (ShowDetails.Value && Style.Value == HudStyle.Bars)
        {
            frames = _skeletons
                .Select((skeleton, i) => DescribeFrame(skeleton, i, player))
                .ToList();
        }
        else if (ShowDetails.Value)
        {
            for (int i = 0; i < _skeletons.Count; i++)
            {
                // Numbering starts at #1 and follows the order of _skeletons.
                text.Append($"\n<size=80%>#{i + 1}  ").Append(SummonedSkeletons.Describe(_skeletons[i], player, ShowName.Value, ShowWeapon.Value, ShowHealth.Value, ShowDistance.Value, ShowState.Value, true, ShowShield.Value)).Append("</size>");
            }
        }

        _hud.Show(text.ToString(), CounterPositionY.Value, HudFontSize.Value, frames);
    }

    private static SkeletonFrameData DescribeFrame(Character skeleton, int index, Player player)
    {
        string name = ShowName.Value ? " " + SummonedSkeletons.GetName(skeleton) : "";
        // Name and health are switched off here because the header shows the name and the bar
        // shows the health.
        string details = SummonedSkeletons.Describe(skeleton, player, false, ShowWeapon.Value, false, ShowDistance.Value, ShowState.Value, false, false);
        // The shield out values are stored either way, but ShowShield only turns on when a shield
        // was found.
        bool hasShield = SummonedSkeletons.TryGetShield(skeleton, out float shield, out float maxShield, out float shieldSeconds);
        return new SkeletonFrameData
        {
            Header = $"<color=#FFC74D>#{index + 1}{name}</color>  <size=90%>{details}</size>",
            ShowBar = ShowHealth.Value,
            Health = skeleton.GetHealth(),
            MaxHealth = skeleton.GetMaxHealth(),
            BarColor = SummonedSkeletons.GetHealthColor(skeleton),
            ShowShield = ShowShield.Value && hasShield,
            Shield = shield,
            MaxShield = maxShield,
            ShieldSeconds = shieldSeconds
        };
    }

    /// <summary>
    /// Removes from the given list, and dismisses, each skeleton that is not near center. With
    /// KeepNearOtherPlayers on, a far skeleton is still kept if another client owns its network
    /// object or another player is near it. The count of dismissed skeletons picks a singular or
    /// plural message.
    /// </summary>
    internal static void DismissFarSkeletons(Player player, Vector3 center, List<Character> skeletons)
    {
        float maxDistance = DismissBeyondDistance.Value;
        int dismissed = skeletons.RemoveAll(skeleton =>
        {
            Vector3 position = skeleton.transform.position;
            if (IsNear(position, center, maxDistance))
            {
                return false;
            }

            ZNetView view = skeleton.GetComponent<ZNetView>();
            if (KeepNearOtherPlayers.Value)
            {
                // HasOwner without IsOwner means another client currently owns this skeleton's
                // network object.
                bool ownedByAnother = view.GetZDO().HasOwner() && !view.IsOwner();
                bool anotherPlayerNear = Player.GetAllPlayers().Any(other => other != player && IsNear(position, other.transform.position, maxDistance));
                if (ownedByAnother || anotherPlayerNear)
                {
                    return false;
                }
            }

            float distance = SummonedSkeletons.HorizontalDistance(position, center);
            // The owner label reads "you", "another player" or "none" from the same ownership
            // checks.
            Log.LogInfo($"Dismissing {SummonedSkeletons.GetName(skeleton)} at {distance:0} m (owner: {(view.IsOwner() ? "you" : view.GetZDO().HasOwner() ? "another player" : "none")})");
            SummonedSkeletons.Dismiss(skeleton);
            return true;
        });

        if (dismissed > 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, dismissed == 1 ? "Skeleton too far away - dismissed" : $"{dismissed} skeletons too far away - dismissed");
        }
    }

    private static bool IsNear(Vector3 position, Vector3 center, float maxDistance)
    {
        // Both tests must pass. A skeleton 50 m away but outside the area the game simulates
        // around center counts as far, even with a 100 m limit.
        return SummonedSkeletons.HorizontalDistance(position, center) <= maxDistance && ZNetScene.InActiveArea(position, center);
    }

    /// <summary>
    /// Far skeletons kept near other players don't count toward the summon limit while the player
    /// is away.
    /// </summary>
    internal static bool CountsTowardLimit(Character skeleton, Player player)
        => IsNear(skeleton.transform.position, player.transform.position, DismissBeyondDistance.Value);

    private static void DismissOverLimit(Player player, List<Character> skeletons)
    {
        if (skeletons.Count == 0)
        {
            return;
        }

        // The limit is read from the first skeleton in the list; zero or less means no limit is
        // applied.
        int limit = SummonedSkeletons.GetMaxInstances(skeletons[0]);
        if (limit <= 0)
        {
            return;
        }

        int dismissed = SummonedSkeletons.DismissExcess(skeletons, limit);
        if (dismissed > 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, dismissed == 1 ? "Skeleton over the summon limit - dismissed" : $"{dismissed} skeletons over the summon limit - dismissed");
        }
    }

    /// <summary>
    /// Builds its own fresh list of owned skeletons, so it can run outside the scan and measure
    /// from any center point.
    /// </summary>
    internal static void DismissFarSkeletons(Player player, Vector3 center)
    {
        var skeletons = new List<Character>();
        SummonedSkeletons.FindOwned(player, skeletons);
        DismissFarSkeletons(player, center, skeletons);
    }

    /// <summary>
    /// Runs from the skeleton's m_onDeath handler. The name and weapon are read at that moment, and
    /// the message shows the pin icon when it is available.
    /// </summary>
    private void OnSkeletonDied(Character skeleton)
    {
        Player? player = Player.m_localPlayer;
        if (!DeathNotifications.Value || player == null)
        {
            return;
        }

        string name = SummonedSkeletons.GetName(skeleton);
        player.Message(MessageHud.MessageType.TopLeft, $"{name} ({SummonedSkeletons.GetWeaponName(skeleton)}) has died", 0, GetPinIcon());
    }

    private void UpdatePin(Minimap minimap, Character skeleton, bool following)
    {
        Vector3 position = skeleton.transform.position;
        string name = following ? PinNameFollowing : PinNameStaying;

        // An existing pin with the right name is only moved; a pin with the wrong name is removed
        // and a new one is added below.
        if (_pins.TryGetValue(skeleton, out Minimap.PinData? pin))
        {
            if (pin.m_name != name)
            {
                // The state changed: the pin is replaced with one under the new name.
                minimap.RemovePin(pin);
            }
            else
            {
                pin.m_pos = position;
                return;
            }
        }

        pin = minimap.AddPin(position, Minimap.PinType.Icon3, name, save: false, isChecked: false);

        Sprite? icon = GetPinIcon();
        if (icon != null)
        {
            // Replaces the icon Minimap.AddPin assigns for this pin type.
            pin.m_icon = icon;
        }

        // Overwrites the old entry when the pin was replaced, so each skeleton keeps one pin in
        // the dictionary.
        _pins[skeleton] = pin;
    }

    private void RemoveStalePins(Minimap minimap)
    {
        // Collected first, then removed, because removing dictionary entries during enumeration
        // would throw.
        _stale.Clear();
        foreach (KeyValuePair<Character, Minimap.PinData> entry in _pins)
        {
            if (!Owned.Contains(entry.Key))
            {
                _stale.Add(entry.Key);
            }
        }

        foreach (Character skeleton in _stale)
        {
            minimap.RemovePin(_pins[skeleton]);
            _pins.Remove(skeleton);
        }
    }

    /// <summary>
    /// Runs on every scan, so changes to the glow settings reach existing lights within about half
    /// a second. Turning the glow off destroys the light rather than hiding it.
    /// </summary>
    private static void UpdateGlow(Character skeleton)
    {
        Transform? existing = skeleton.transform.Find(GlowObjectName);

        if (!GlowEnabled.Value)
        {
            if (existing != null)
            {
                Destroy(existing.gameObject);
            }

            return;
        }

        if (existing == null)
        {
            existing = new GameObject(GlowObjectName).transform;
            existing.SetParent(skeleton.transform, false);
            // The light sits 1.2 m above the skeleton's origin and casts no shadows.
            existing.localPosition = new Vector3(0f, 1.2f, 0f);

            Light light = existing.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
        }

        // The light was either added just above or added by an earlier scan under the same child
        // name.
        Light existingLight = existing.GetComponent<Light>();
        existingLight.color = GlowColor.Value;
        existingLight.intensity = GlowIntensity.Value;
        existingLight.range = GlowRange.Value;
    }

    private Sprite? GetPinIcon()
    {
        // Loaded lazily and cached. While ObjectDB or the item prefab is missing it returns null
        // and tries again on the next call.
        if (_pinIcon == null && ObjectDB.instance != null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(PinIconItem);
            ItemDrop? drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                _pinIcon = drop.m_itemData.GetIcon();
            }
        }

        return _pinIcon;
    }

    private void RemoveAllPins()
    {
        // Pins are only removed from the remembered minimap; the dictionary is cleared either way.
        if (_minimap != null)
        {
            foreach (Minimap.PinData pin in _pins.Values)
            {
                _minimap.RemovePin(pin);
            }
        }

        _pins.Clear();
    }

    private void OnDestroy()
    {
        RemoveAllPins();
        _hud.Destroy();
        // Destroyed skeletons compare equal to null, so they are skipped before their transform is
        // touched.
        foreach (Character? skeleton in Owned)
        {
            Transform? glow = skeleton == null ? null : skeleton.transform.Find(GlowObjectName);
            if (glow != null)
            {
                Destroy(glow.gameObject);
            }
        }

        Owned.Clear();
        // Null-conditional because Awake may not have reached the patching step.
        _harmony?.UnpatchSelf();
    }
}
