using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
	/// <summary>Traders are shown as ghosts: their materials are swapped for transparent copies (alpha GhostAlpha), as RatModel.SetGhost does it;
	/// eye materials are kept. A material on another shader goes over to Standard and keeps its albedo texture as _MainTex.</summary>
	public static class GhostTraderPatch
	{
		/// <summary>Alpha of the ghost materials.</summary>
		public const float GhostAlpha = 0.35f;

		/// <summary>Seconds between two looks for traders not yet ghosted.</summary>
		public const float CheckSeconds = 1f;

		/// <summary>Albedo texture property names, in the order they are tried.</summary>
		public static readonly string[] AlbedoProperties = { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo", "_AlbedoMap" };

		/// <summary>Ids of the entities already shown as ghosts.</summary>
		public static readonly HashSet<int> Ghosted = new HashSet<int>();

		/// <summary>Ghost copy of each source material, by the source's instance id.</summary>
		private static readonly Dictionary<int, Material> GhostCopies = new Dictionary<int, Material>();

		private static float _next;

		public static void Init()
		{
			ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
		}

		/// <summary>True for an entity shown as a ghost: a trader.</summary>
		public static bool ShouldBeGhost(EntityAlive _entity)
		{
			return _entity is EntityTrader;
		}

		/// <summary>Name of the material's albedo texture property, or null if it has none.</summary>
		public static string FindAlbedoProperty(Material _material)
		{
			if (_material == null)
				return null;
			for (int i = 0; i < AlbedoProperties.Length; i++)
				if (_material.HasProperty(AlbedoProperties[i]))
					return AlbedoProperties[i];
			return null;
		}

		private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
		{
			if (Time.time < _next)
				return;
			_next = Time.time + CheckSeconds;
			World world = GameManager.Instance?.World;
			if (world == null)
			{
				Ghosted.Clear();
				return;
			}
			List<Entity> entities = world.Entities.list;
			for (int i = 0; i < entities.Count; i++)
			{
				EntityAlive entity = entities[i] as EntityAlive;
				if (entity == null || Ghosted.Contains(entity.entityId) || !ShouldBeGhost(entity))
					continue;
				if (SetGhost(entity))
					Ghosted.Add(entity.entityId);
			}
		}

		/// <summary>Swaps the entity's materials for their ghost copies; false while it has no model materials yet.</summary>
		private static bool SetGhost(EntityAlive _entity)
		{
			Renderer[] renderers = _entity.GetComponentsInChildren<Renderer>(true);
			int swapped = 0;
			for (int r = 0; renderers != null && r < renderers.Length; r++)
			{
				Renderer renderer = renderers[r];
				if (renderer == null || renderer is ParticleSystemRenderer)
					continue;
				Material[] materials = renderer.sharedMaterials;
				for (int m = 0; m < materials.Length; m++)
				{
					if (materials[m] == null || PetEyeGlow.IsEyeMaterial(materials[m]))
						continue;
					materials[m] = GhostCopy(materials[m]);
					swapped++;
				}
				renderer.sharedMaterials = materials;
			}
			if (swapped > 0)
				Debug.Log("[NecromancerTome] GhostTraderPatch: " + _entity.EntityName + " " + _entity.entityId + " - призрак, материалов " + swapped);
			return swapped > 0;
		}

		private static Material GhostCopy(Material _source)
		{
			Material m;
			if (GhostCopies.TryGetValue(_source.GetInstanceID(), out m) && m != null)
				return m;
			m = new Material(_source);
			m.name = _source.name + "_ghost";
			Shader std = Shader.Find("Standard");
			if (std != null && m.shader != std)
			{
				string albedo = FindAlbedoProperty(_source);
				Texture texture = albedo != null ? _source.GetTexture(albedo) : null;
				m.shader = std;
				if (texture != null)
					m.SetTexture("_MainTex", texture);
			}
			m.SetFloat("_Mode", 2); // Transparent
			m.SetOverrideTag("RenderType", "Transparent");
			m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
			m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			m.SetInt("_ZWrite", 0);
			m.DisableKeyword("_ALPHATEST_ON");
			m.EnableKeyword("_ALPHABLEND_ON");
			m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
			if (m.HasProperty("_Color"))
			{
				Color c = m.color;
				c.a = GhostAlpha;
				m.color = c;
			}
			GhostCopies[_source.GetInstanceID()] = m;
			return m;
		}
	}
}
