/*
 * Harmony postfix that runs after the game attaches a particle effect to an entity, and acts only
 * when the prefab is RadiatedParticlesOnMesh. It also needs the entity to carry at least one of
 * four buffs. The buff picks a GlowConfig: portal channel wins over snake sight, snake sight wins
 * over victim and charm together, which get a half-way blend, and victim or charm alone use their
 * own config. The config is then applied to the Ptl_RadiatedParticlesOnMesh child under the
 * entity's mesh transform. Its transform is scaled, and each particle system beneath it has size,
 * particle cap and emission rates multiplied from their current values. The start colour is
 * replaced by the tint, with its alpha scaled.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
	/// <summary>Resizes and tints the radiated particle glow attached to an entity while it carries one of the mod's charm, victim, snake sight or portal channel buffs.</summary>
	[HarmonyPatch(typeof(MinEventActionAttachParticleEffectToEntity), "Execute")]
	public static class Patch_AttachParticleEffectToEntity_ShrinkCharmGlow
	{
		public const string ParticleName = "RadiatedParticlesOnMesh";
		public const string SnakeSightBuffName = "buffNecroSnakeSight";

		/// <summary>
		/// Scale factors for one glow look: SizeFactor scales both the transform and the particle
		/// start size, AlphaFactor scales the existing start alpha, and DensityFactor scales the
		/// particle cap and emission rates.
		/// </summary>
		public class GlowConfig
		{
			public Color Tint;
			public float SizeFactor;
			public float AlphaFactor;
			public float DensityFactor;
		}

		public static readonly GlowConfig CharmGlow = new GlowConfig { Tint = new Color(0.2f, 1f, 0.3f), SizeFactor = 0.2f, AlphaFactor = 0.5f, DensityFactor = 1f };
		public static readonly GlowConfig VictimGlow = new GlowConfig { Tint = new Color(0.55f, 0.05f, 0.85f), SizeFactor = 0.2f, AlphaFactor = 0.5f, DensityFactor = 1f };
		public static readonly GlowConfig SnakeSightGlow = new GlowConfig { Tint = new Color(1.1f, 1.5f, 0.15f), SizeFactor = 0.4f, AlphaFactor = 1f, DensityFactor = 3f };
		public static readonly GlowConfig PortalChannelGlow = new GlowConfig { Tint = new Color(0.1f, 0.85f, 0.8f), SizeFactor = 0.9f, AlphaFactor = 0.9f, DensityFactor = 5f };

		public static void Postfix(MinEventActionAttachParticleEffectToEntity __instance, MinEventParams _params)
		{
			// Without an entity or a prefab there is nothing to recolour, so the original effect
			// is left as is.
			if (_params.Self == null || __instance.goToInstantiate == null)
				return;
			if (__instance.goToInstantiate.name != ParticleName)
				return;
			EntityAlive self = _params.Self;
			if (self == null || self.Buffs == null)
				return;
			bool portalChannel = self.Buffs.HasBuff("buffNecroPortalChannel");
			bool victim = self.Buffs.HasBuff("buffNecroVictim");
			bool charm = self.Buffs.HasBuff("buffNecroDeviatorCharm");
			bool snakeSight = self.Buffs.HasBuff(SnakeSightBuffName);
			// Any other entity wearing this radiated effect keeps the game's default look.
			if (!portalChannel && !victim && !charm && !snakeSight)
				return;
			GlowConfig glow;
			if (portalChannel)
				glow = PortalChannelGlow;
			else if (snakeSight)
				glow = SnakeSightGlow;
			else if (victim && charm)
				glow = new GlowConfig { Tint = Color.Lerp(CharmGlow.Tint, VictimGlow.Tint, 0.5f), SizeFactor = CharmGlow.SizeFactor, AlphaFactor = CharmGlow.AlphaFactor, DensityFactor = 1f };
			else
				glow = victim ? VictimGlow : CharmGlow;
			Transform meshTransform = self.emodel != null ? self.emodel.meshTransform : null;
			if (meshTransform == null)
				return;
			// The effect is found by its instance name under the mesh; if it is not there yet,
			// nothing is changed.
			Transform particles = meshTransform.Find("Ptl_RadiatedParticlesOnMesh");
			if (particles == null)
				return;
			// With CharmGlow's 0.2, the transform is scaled to 0.2 and each system's start size is
			// multiplied by 0.2 as well.
			particles.localScale = Vector3.one * glow.SizeFactor;
			foreach (ParticleSystem system in particles.GetComponentsInChildren<ParticleSystem>(true))
			{
				ParticleSystem.MainModule main = system.main;
				main.startSizeMultiplier *= glow.SizeFactor;
				// For example, portal density 5 turns a cap of 100 into 500. Max(1, …) keeps the
				// cap at one or more even if rounding yields 0.
				main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * glow.DensityFactor));
				// Density 1 would leave the rates unchanged, so emission is only touched when it
				// differs.
				if (glow.DensityFactor != 1f)
				{
					ParticleSystem.EmissionModule emission = system.emission;
					emission.rateOverTimeMultiplier *= glow.DensityFactor;
					emission.rateOverDistanceMultiplier *= glow.DensityFactor;
				}
				// MinMaxGradient is a struct copy, so the edited value must be written back
				// through main.startColor below.
				ParticleSystem.MinMaxGradient startColor = main.startColor;
				switch (startColor.mode)
				{
					case ParticleSystemGradientMode.Color:
						Color colour = glow.Tint;
						// The tint's own alpha is discarded; alpha keeps the original value times
						// AlphaFactor, e.g. 0.8 × 0.5 = 0.4.
						colour.a = startColor.color.a * glow.AlphaFactor;
						startColor.color = colour;
						break;
					case ParticleSystemGradientMode.TwoColors:
						Color colourMin = glow.Tint;
						Color colourMax = glow.Tint;
						colourMin.a = startColor.colorMin.a * glow.AlphaFactor;
						colourMax.a = startColor.colorMax.a * glow.AlphaFactor;
						startColor.colorMin = colourMin;
						startColor.colorMax = colourMax;
						break;
				}
				main.startColor = startColor;
			}
		}
	}
}
