using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
	/// <summary>Lights up the eyes of tamed pets: eye renderers are found by name or by the eye token in their albedo texture names.
	/// Materials with _EmissionColor get an emissive eye colour, materials with _Color get the eye colour with the original alpha preserved.</summary>
	public static class PetEyeGlow
	{
		/// <summary>Multiplier for the emission colour and value for _EmissionIntensity.</summary>
		public const float EmissionIntensity = 1.6f;

		/// <summary>Logs the materials of a pet class once per class name.</summary>
		public static void DumpMaterialsOnce(Entity _pet, string _className)
		{
			if (_className == null || !Dumped.Add(_className))
				return;
			Renderer[] renderers = _pet.GetComponentsInChildren<Renderer>(true);
			Debug.Log("[NecromancerTome] PetEyeGlow: ДАМП материалов " + _className + " - " + (renderers != null ? renderers.Length : 0) + " рендерер(ов)");
			if (renderers == null)
				return;
			for (int r = 0; r < renderers.Length; r++)
			{
				Renderer renderer = renderers[r];
				if (renderer == null)
					continue;
				Material[] materials = renderer.sharedMaterials;
				for (int m = 0; materials != null && m < materials.Length; m++)
				{
					Material material = materials[m];
					if (material == null)
						continue;
					string propertyName = GhostTraderPatch.FindAlbedoProperty(material);
					Texture texture = propertyName != null ? material.GetTexture(propertyName) : null;
					Debug.Log("[NecromancerTome] PetEyeGlow:   " + renderer.name + "[" + m + "] shader='" + (material.shader != null ? material.shader.name : "null") +
						"' albedo=" + (propertyName ?? "-") +
						" texture=" + (texture != null ? texture.name : "-") +
						" _EmissionColor=" + material.HasProperty("_EmissionColor") +
						" _EmissionMap=" + (material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap") != null) +
						" _EmissionIntensity=" + material.HasProperty("_EmissionIntensity") +
						" _Color=" + material.HasProperty("_Color"));
				}
			}
		}

		/// <summary>True if the material's albedo texture name contains the eye token.</summary>
		public static bool IsEyeMaterial(Material _material)
		{
			if (_material == null)
				return false;
			string propertyName = GhostTraderPatch.FindAlbedoProperty(_material);
			if (propertyName == null)
				return false;
			Texture texture = _material.GetTexture(propertyName);
			return texture != null && texture.name != null && texture.name.ToLower().Contains("eye");
		}

		/// <summary>Lights up every material of the pet's eye renderers; true if at least one emissive material was lit.</summary>
		public static bool TryLightEyes(Entity _pet)
		{
			if (_pet == null)
				return false;
			Renderer[] renderers = _pet.GetComponentsInChildren<Renderer>(true);
			if (renderers == null || renderers.Length == 0)
				return false;
			int lit = 0;
			for (int r = 0; r < renderers.Length; r++)
			{
				if (!IsEyeRenderer(renderers[r]))
					continue;
				Material[] materials = renderers[r].materials;
				for (int m = 0; m < materials.Length; m++)
				{
					Material material = materials[m];
					if (material == null)
						continue;
					if (material.HasProperty("_EmissionColor"))
					{
						material.EnableKeyword("_EMISSION");
						material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
						material.SetColor("_EmissionColor", EyeColour * EmissionIntensity);
						if (material.HasProperty("_EmissionIntensity"))
							material.SetFloat("_EmissionIntensity", EmissionIntensity);
						lit++;
					}
					if (material.HasProperty("_Color"))
					{
						Color original = material.GetColor("_Color");
						material.SetColor("_Color", new Color(EyeColour.r, EyeColour.g, EyeColour.b, original.a));
					}
				}
				Debug.Log("[NecromancerTome] PetEyeGlow:   рендерер глаз '" + renderers[r].name + "', материалов " + materials.Length);
			}
			if (lit > 0)
				Debug.Log("[NecromancerTome] PetEyeGlow: pet " + _pet.entityId + " - " + lit + " eye material(s) lit");
			return lit > 0;
		}

		/// <summary>True if the renderer belongs to the eyes: by its name, or by the eye token in any of its materials' albedo texture names. Particle renderers never qualify.</summary>
		public static bool IsEyeRenderer(Renderer _renderer)
		{
			if (_renderer == null || _renderer is ParticleSystemRenderer)
				return false;
			if (_renderer.name != null && _renderer.name.ToLower().Contains("eye"))
				return true;
			Material[] materials = _renderer.sharedMaterials;
			if (materials == null)
				return false;
			for (int i = 0; i < materials.Length; i++)
				if (IsEyeMaterial(materials[i]))
					return true;
			return false;
		}

		/// <summary>Eye glow colour.</summary>
		public static readonly Color EyeColour = new Color(0.55f, 0.18f, 1f);

		/// <summary>Class names whose materials were already logged.</summary>
		public static readonly HashSet<string> Dumped = new HashSet<string>();
	}
}
