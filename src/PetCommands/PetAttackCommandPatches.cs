using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
	/// <summary>Crosshair for pet attack orders: when the held summon item can order attacks, one of the player's pets of that type is out
	/// and a valid target stands under the crosshair, the crosshair turns red.</summary>
	[HarmonyPatch(typeof(EntityPlayerLocal), "guiDrawCrosshair")]
	public static class Patch_EntityPlayerLocal_guiDrawCrosshair_PetCrosshair
	{
		/// <summary>Crosshair colour over a valid target.</summary>
		private static readonly Color OnTarget = new Color(1f, 0.15f, 0.1f, 1f);

		/// <summary>Skips the vanilla crosshair and draws the pet-command variant when the held item qualifies; otherwise lets vanilla run unchanged.</summary>
		public static bool Prefix(EntityPlayerLocal __instance, NGuiWdwInGameHUD _guiInGame, bool bModalWindowOpen)
		{
			if (__instance.inventory == null || Possession.Active)
				return true;
			ItemClass holding = __instance.inventory.holdingItem;
			ItemActionSpawnEntity summonAction = (holding != null && holding.Actions != null && holding.Actions.Length > 0) ? holding.Actions[0] as ItemActionSpawnEntity : null;
			Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info;
			if (summonAction == null || !Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(summonAction.entityToSpawn, out info) || !info.CommandsAttack)
				return true;
			// Once the held item qualifies, any of these conditions hides the crosshair entirely,
			// because returning false also skips vanilla.
			if ((!_guiInGame.showCrosshair || Event.current.type != EventType.Repaint || __instance.IsDead() || __instance.emodel.IsRagdollActive ||
				__instance.AttachedToEntity != null || !GamePrefs.GetBool(EnumGamePrefs.OptionsUiCrosshairEnabled)) || bModalWindowOpen ||
				_guiInGame.CrosshairSquare == null)
				return false;
			float alpha = GamePrefs.GetFloat(EnumGamePrefs.OptionsUiCrosshairOpacity);
			int colourIndex = GamePrefs.GetInt(EnumGamePrefs.OptionsUiCrosshairColor);
			// An out-of-range saved setting falls back to colour 0 instead of indexing out of
			// bounds.
			if (colourIndex < 0 || colourIndex >= EntityPlayerLocal.crosshairColors.Count)
				colourIndex = 0;
			Color colour = EntityPlayerLocal.crosshairColors[colourIndex];
			colour.a = alpha;
			// On target the colour becomes OnTarget with alpha 1, so the opacity setting does not
			// apply to the red crosshair.
			if (PetIsOut(__instance, summonAction.entityToSpawn) && PetAttackCommand.TargetUnderCrosshair(__instance) != null)
				colour = OnTarget;
			Vector2 crosshairPosition2D = __instance.GetCrosshairPosition2D();
			// The crosshair position counts y from the bottom of the screen, but GUI drawing
			// counts it from the top; at height 1080, y 300 becomes 780.
			crosshairPosition2D.y = Screen.height - crosshairPosition2D.y;
			// At height 1080 and size 1: 1080 × 0.059 = 63.72, giving 14.02 for both size
			// arguments and 21.24 for the third.
			float size = Screen.height * 0.059f * GamePrefs.GetFloat(EnumGamePrefs.OptionsUiCrosshairSize);
			EntityPlayerLocal.DrawDynamicCrosshair(crosshairPosition2D.x, crosshairPosition2D.y, size * 0.22f, size * 0.22f, size / 3f, GamePrefs.GetFloat(EnumGamePrefs.OptionsUiCrosshairSpeed), colour.a, colour);
			return false;
		}

		/// <summary>True while one of the player's tracked pets of the given type is alive in the world.</summary>
		private static bool PetIsOut(EntityPlayerLocal _player, string _entityClassName)
		{
			int classId = EntityClass.GetId(_entityClassName);
			World world = _player.world;
			if (classId == -1 || world == null)
				return false;
			for (int i = 0; i < PetFollowPatch.TrackedPets.Count; i++)
			{
				PetFollowPatch.TrackedPet tracked = PetFollowPatch.TrackedPets[i];
				if (tracked.OwnerEntityId == _player.entityId)
				{
					Entity pet = world.GetEntity(tracked.PetEntityId);
					// A pet entity that has left the world returns null and does not count.
					if (pet != null && pet.entityClass == classId && !pet.IsDead())
						return true;
				}
			}
			return false;
		}
	}
}
