using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SkeletonCommander
{
	// Where the mod's Harmony patches live.
	[HarmonyPatch]
	internal static class SkeletonPatches
	{
		// --- Health bar distance ----------------------------------------------------------------
		// EnemyHud.TestShow() decides whether an enemy's hud is drawn. The postfix also passes our
		// own skeletons' huds when they are within HealthBarDistance of the hud's reference point.
		[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow)), HarmonyPostfix]
		private static void ExtendHealthBarRange(Character c, Vector3 ___m_refPoint, ref bool __result)
		{
			// A hud that is already shown stays shown. Only owned skeletons that would otherwise
			// be hidden are affected.
			if(__result || !SkeletonCommanderPlugin.HealthBars.Value || !SkeletonCommanderPlugin.IsOwned(c))
				return;
			var dist = SkeletonCommanderPlugin.HealthBarDistance.Value;
			// Compares squared lengths so no square root is needed. With a distance of 50, any
			// squared offset under 2500 shows the bar.
			__result = (c.transform.position - ___m_refPoint).sqrMagnitude < dist * dist;
		}

		// Needed because HudData is a private nested type of EnemyHud.
		private static readonly Type HudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
		private static readonly FieldInfo HudHoverTimer = AccessTools.Field(HudDataType, "m_hoverTimer");
		private static readonly FieldInfo HudHealthFast = AccessTools.Field(HudDataType, "m_healthFast");
		private static readonly FieldInfo HudHealthFastFriendly = AccessTools.Field(HudDataType,
			"m_healthFastFriendly");

		// Applies the HealthBars and HealthBarColors settings. Resetting the hover timer keeps the
		// bars of owned skeletons visible.
		[HarmonyPatch(typeof(EnemyHud), "UpdateHuds"), HarmonyPrefix]
		private static void UpdateOwnedHealthBars(object ___m_huds)
		{
			// The dictionary is keyed by Character, and its values are HudData instances read
			// through the reflected fields above.
			foreach(DictionaryEntry data in (IDictionary)___m_huds)
			{
				var character = (Character)data.Key;
				if(!SkeletonCommanderPlugin.IsOwned(character)) continue;
				if(SkeletonCommanderPlugin.HealthBars.Value)
					HudHoverTimer.SetValue(data.Value, 0f);
				SetBarColor((GuiBar)HudHealthFast.GetValue(data.Value), character);
				SetBarColor((GuiBar)HudHealthFastFriendly.GetValue(data.Value), character);
			}
		}

		private static void SetBarColor(GuiBar bar, Character character)
		{
			// A hud may lack one of the two bars, so each bar is checked separately.
			if(bar == null) return;
			if(SkeletonCommanderPlugin.HealthBarColors.Value)
				bar.SetColor(SummonedSkeletons.GetHealthColor(character));
			else
				bar.ResetColor();
		}

		// --- Summon limit -----------------------------------------------------------------------
		// Replaces Tameable.UnsummonMaxInstances() for summoned skeletons: only the skeletons owned
		// by the player they follow are counted, and the excess is dismissed.
		[HarmonyPatch(typeof(Tameable), nameof(Tameable.UnsummonMaxInstances)), HarmonyPrefix]
		private static bool EnforceSummonLimit(Tameable __instance, int maxInstances,
			ZNetView ___m_nview, MonsterAI ___m_monsterAI)
		{
			if(!SummonedSkeletons.IsSummonedSkeleton(__instance))
				return true;
			// Summoned skeletons never fall through to the original method. Only the owner of the
			// skeleton's ZDO enforces the limit, so peers do not all dismiss the same skeletons.
			if(___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()
				|| ___m_monsterAI == null)
			{
				return false;
			}
			var followTarget = ___m_monsterAI.GetFollowTarget();
			var player = followTarget != null ? followTarget.GetComponent<Player>() : null;
			if(player == null) return false;
			var owned = new List<Character>();
			SummonedSkeletons.FindOwned(player, owned);
			owned.RemoveAll(skeleton => !SkeletonCommanderPlugin.CountsTowardLimit(skeleton, player));
			// The message is shown only when at least one skeleton was actually dismissed.
			if(SummonedSkeletons.DismissExcess(owned, maxInstances) > 0 && Player.m_localPlayer != null)
				Player.m_localPlayer.Message(MessageHud.MessageType.Center, __instance.m_maxSummonReached);
			return false;
		}

		// --- Dismiss skeletons that did not join the last jump -----------------------------------
		[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo)), HarmonyPostfix]
		private static void DismissSkeletonsLeftByTeleport(Player __instance, Vector3 pos,
			bool __result)
		{
			// Only a successful teleport of the local player triggers dismissal.
			if(__result && __instance == Player.m_localPlayer)
				SkeletonCommanderPlugin.DismissFarSkeletons(__instance, pos);
		}

		// On death the player respawns at the custom spawn point if there is one, otherwise at
		// the home point.
		[HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPostfix]
		private static void DismissSkeletonsLeftByDeath(Player __instance)
		{
			var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
			if(__instance != Player.m_localPlayer || profile == null) return;
			// Matches the respawn rule, so skeletons far from where the player reappears are
			// dismissed.
			var spawn = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint()
				: profile.GetHomePoint();
			SkeletonCommanderPlugin.DismissFarSkeletons(__instance, spawn);
		}

		// Blocking here keeps consumed keys away from every consumer of ZInput.
		[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown)), HarmonyPrefix]
		private static bool BlockButtonDown(string name, ref bool __result)
			=> AllowButton(name, ref __result);

		[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton)), HarmonyPrefix]
		private static bool BlockButton(string name, ref bool __result) => AllowButton(name, ref __result);

		[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp)), HarmonyPrefix]
		private static bool BlockButtonUp(string name, ref bool __result)
			=> AllowButton(name, ref __result);

		/// <summary>
		/// Returning false skips the original ZInput method and forces a false result for blocked
		/// names. Unblocked names run normally.
		/// </summary>
		private static bool AllowButton(string name, ref bool __result)
		{
			if(!HotkeyInputBlocker.IsBlocked(name)) return true;
			__result = false;
			return false;
		}

		// --- Loadout choice ---------------------------------------------------------------------
		// Applies the configured loadout after Humanoid.GiveDefaultItems() has filled the inventory.
		[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GiveDefaultItems)), HarmonyPostfix]
		private static void ChooseSummonLoadout(Humanoid __instance)
			=> SkeletonLoadouts.Apply(__instance);

		// --- Hover text hints -------------------------------------------------------------------
		// Appends the hotkey hints to the hover text of owned skeletons.
		[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText)), HarmonyPostfix]
		private static void AddHotkeyHints(Tameable __instance, ref string __result)
		{
			if(SkeletonCommanderPlugin.IsOwned(__instance.GetComponent<Character>()))
				__result = __result + SkeletonCommanderPlugin.GetHoverHints();
		}
	}

	internal enum TeamSlot { Random, SwordAndShield, Bow }
	internal enum SkeletonLoadout { Random, SwordAndShield, Bow }

	// Identification and control of summoned skeletons (the "Skeleton_Friendly" prefab).
	internal static class SummonedSkeletons
	{
		private const string Prefab = "Skeleton_Friendly";
		private const string DigitWidth = "0.55em";

		/// <summary>
		/// Matching is by prefab name, so any instance spawned from that prefab counts.
		/// </summary>
		public static bool IsSummonedSkeleton(Component component)
			=> Utils.GetPrefabName(component.gameObject) == Prefab;

		// Skeletons currently owned by the given player (followers plus skeletons tagged with
		// its owner key), newest first.
		public static void FindOwned(Player player, List<Character> result)
		{
			result.Clear();
			var id = player.GetPlayerID();
			var name = player.GetPlayerName();
			foreach(var character in Character.GetAllCharacters())
			{
				if(character == null || character.IsDead() || !IsSummonedSkeleton(character))
					continue;
				var zNetView = character.GetComponent<ZNetView>();
				if(zNetView == null || !zNetView.IsValid()) continue;
				var zdo = zNetView.GetZDO();
				// The follow target is stored as a player name, so this match is by name, not by
				// player ID.
				var byFollow = zdo.GetString(ZDOVars.s_follow, "") == name;
				// Only the ZDO owner writes the owner key, and only when it differs. Skeletons
				// that stopped following are then still counted through that key.
				if(byFollow && zNetView.IsOwner() && zdo.GetLong(OwnerKey, 0L) != id)
					zdo.Set(OwnerKey, id);
				if(byFollow || zdo.GetLong(OwnerKey, 0L) == id)
					result.Add(character);
			}
			// Sorts by spawn time, descending, so index 0 is the newest. DismissExcess relies on
			// this order.
			result.Sort((a, b) => GetSpawnTime(b).CompareTo(GetSpawnTime(a)));
		}

		private const string OwnerKey = "SkeletonTracker_owner";

		private static long GetSpawnTime(Character skeleton)
			=> skeleton.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);

		public static float HorizontalDistance(Vector3 a, Vector3 b)
		{
			// Height is ignored, so a skeleton directly above or below the player counts as close.
			a.y = 0f;
			b.y = 0f;
			return Vector3.Distance(a, b);
		}

		// Makes the skeleton follow (true) or stand guard in place (false). Tameable.Command
		// toggles the state, so it is only called when the state differs.
		public static bool IsFollowing(Character skeleton, Player player)
		{
			var zNetView = skeleton.GetComponent<ZNetView>();
			return zNetView != null && zNetView.IsValid()
				&& zNetView.GetZDO().GetString(ZDOVars.s_follow, "") == player.GetPlayerName();
		}

		public static void SetFollowing(Character skeleton, Player player, bool follow)
		{
			// Tameable.Command flips the state, so calling it when the state already matches would
			// undo the request.
			if(IsFollowing(skeleton, player) == follow) return;
			var tameable = skeleton.GetComponent<Tameable>();
			if(tameable != null)
				tameable.Command(player, false);
		}

		public static void Dismiss(Character skeleton)
		{
			var zNetView = skeleton.GetComponent<ZNetView>();
			if(zNetView == null || !zNetView.IsValid()) return;
			// Ownership is claimed only when nobody owns the ZDO. A skeleton owned by another peer
			// is left to that peer.
			if(!zNetView.IsOwner() && !zNetView.GetZDO().HasOwner())
				zNetView.ClaimOwnership();
			// The RPC goes to every peer so the unsummon runs wherever the object is owned.
			zNetView.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
		}

		// Dismisses the oldest skeletons so that only maxInstances remain. When
		// DismissWeakest is on, the skeleton with the lowest health (other than the newest)
		// is dismissed first.
		public static int DismissExcess(List<Character> skeletons, int maxInstances)
		{
			// A zero or negative count means nothing is over the limit, so the loop does not run
			// and the method returns 0.
			var count = skeletons.Count - maxInstances;
			for(var i = 0; i < count; i++)
			{
				// The list is sorted newest first, so the last entry is the oldest and is the
				// default pick.
				var index = skeletons.Count - 1;
				if(SkeletonCommanderPlugin.DismissWeakest.Value)
				{
					// The search stops before index 0, so the newest skeleton is never picked as
					// the weakest. With one skeleton over the limit and health 80, 30, 50 (newest
					// first), the one at 30 goes.
					for(var j = index - 1; j > 0; j--)
					{
						if(skeletons[j].GetHealth() < skeletons[index].GetHealth())
							index = j;
					}
				}
				Dismiss(skeletons[index]);
				// Removing the entry keeps the list matching the skeletons that remain for the
				// next pass.
				skeletons.RemoveAt(index);
			}
			return Math.Max(count, 0);
		}

		// The summon limit stamped on the skeleton's ZDO.
		public static int GetMaxInstances(Character skeleton)
			=> skeleton.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_maxInstances, 0);

		public static string GetName(Character skeleton)
			=> Localization.instance.Localize(skeleton.GetHoverName());

		// Describes the equipped weapon in HUD-friendly terms.
		public static string GetWeaponName(Character skeleton)
		{
			if(!(skeleton is Humanoid humanoid)) return "unarmed";
			// Classify looks at every inventory item, not just the equipped ones.
			Classify(humanoid.GetInventory().GetAllItems(), out var bow, out var melee, out var shield);
			if(bow) return "bow";
			if(!melee) return "unarmed";
			return shield ? "sword & shield" : "sword";
		}

		// Reports the loadout the skeleton actually carries.
		public static SkeletonLoadout GetLoadout(Character skeleton)
		{
			// A non-humanoid skeleton and a skeleton with no weapon both report Random.
			if(!(skeleton is Humanoid humanoid)) return SkeletonLoadout.Random;
			Classify(humanoid.GetInventory().GetAllItems(), out var bow, out var melee,
				out var shield);
			if(bow) return SkeletonLoadout.Bow;
			return melee ? SkeletonLoadout.SwordAndShield : SkeletonLoadout.Random;
		}

		// Remaining and total capacity of an SE_Shield status effect.
		private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldTotal =
			AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");
		private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldDamage =
			AccessTools.FieldRefAccess<SE_Shield, float>("m_damage");

		public static bool TryGetShield(Character skeleton, out float remaining, out float total,
			out float seconds)
		{
			foreach(var effect in skeleton.GetSEMan().GetStatusEffects())
			{
				if(!(effect is SE_Shield shield)) continue;
				total = ShieldTotal(shield);
				// Damage taken can exceed the total capacity, so the remaining value is clamped at
				// 0.
				remaining = Mathf.Max(0f, total - ShieldDamage(shield));
				seconds = Mathf.Max(0f, effect.GetRemaningTime());
				return true;
			}
			// All three outputs are zero when the skeleton has no shield effect.
			remaining = total = seconds = 0f;
			return false;
		}

		public static void Classify(List<ItemDrop.ItemData> items, out bool bow, out bool melee,
			out bool shield)
		{
			bow = melee = shield = false;
			foreach(var item in items)
			{
				// A ranged weapon is checked first, so a projectile weapon is never also counted
				// as melee.
				if(IsRangedWeapon(item)) bow = true;
				else if(item.IsWeapon()) melee = true;
				else if(item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) shield = true;
			}
		}

		public static bool IsRangedWeapon(ItemDrop.ItemData item)
			=> item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
				|| (item.IsWeapon() && item.m_shared.m_attack != null
					&& item.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile);

		// Returns the plain bar colour for the current health.
		public static Color GetHealthColor(Character skeleton)
		{
			// Limits are exclusive. Exactly 60% shows yellow, and exactly 30% shows red.
			var percent = skeleton.GetHealthPercentage();
			if(percent > 0.6f) return new Color(0.3f, 0.9f, 0.3f);
			if(percent > 0.3f) return new Color(1.0f, 0.85f, 0.2f);
			return new Color(1.0f, 0.25f, 0.2f);
		}

		// Builds the one-line status summary. The health and shield parts are colour tagged;
		// the shield sits between distance and state when the skeleton has one.
		public static string Describe(Character skeleton, Player player, bool name = true,
			bool weapon = true, bool health = true, bool distance = true, bool state = true,
			bool padded = true, bool shield = true)
		{
			var parts = new List<string>();
			if(name) parts.Add(GetName(skeleton));
			if(weapon) parts.Add(GetWeaponName(skeleton));
			if(health)
			{
				var colour = ColorUtility.ToHtmlStringRGB(GetHealthColor(skeleton));
				// The current value is right-aligned and the maximum left-aligned, each three
				// wide. Inside mspace the digits keep a fixed width, so 45/120 renders as "
				// 45/120" and the column does not shift as health changes.
				parts.Add(string.Format(
					"<color=#{0}>HP <mspace={1}>{2,3:0}/{3,-3:0}</mspace></color>",
					colour, DigitWidth, skeleton.GetHealth(), skeleton.GetMaxHealth()));
			}
			if(distance)
			{
				// Unlike HorizontalDistance, this distance includes height.
				var metres = Vector3.Distance(player.transform.position, skeleton.transform.position);
				// Padding keeps the metre values aligned across lines. Unpadded text is for
				// single-line use.
				parts.Add(padded ? string.Format("<mspace={0}>{1,3:0}</mspace> m",
					DigitWidth, metres) : string.Format("{0:0} m", metres));
			}
			if(shield && TryGetShield(skeleton, out var left, out var total, out var seconds))
				parts.Add(string.Format("<color=#73BFFF>shield {0:0}/{1:0} ({2:0} s)</color>",
					left, total, seconds));
			if(state) parts.Add(IsFollowing(skeleton, player) ? "following" : "staying");
			// Parts that are turned off are simply left out, so no empty separators appear.
			return string.Join(" · ", parts.ToArray());
		}
	}

	internal struct SkeletonFrameData
	{
		public string Header;
		public bool ShowBar;
		public float Health;
		public float MaxHealth;
		public Color BarColor;
		public bool ShowShield;
		public float Shield;
		public float MaxShield;
		public float ShieldSeconds;
	}

	internal enum HudStyle { Bars, Text }
}
