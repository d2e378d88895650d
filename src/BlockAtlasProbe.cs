/*
 * Logs a snapshot of the opaque block texture atlas each time MeshDescription.ReloadTextureArrays
 * finishes, at most four times per process. The Harmony postfix counts reports and passes the
 * number to LogOpaqueAtlas. That method walks from MeshDescription.meshes[0] to its
 * TextureAtlasBlocks, describes the three texture arrays through Describe and counts used and free
 * paint slots. All lines are gathered in one StringBuilder and written as a single log entry.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Диагностика: несколько раз за запуск, после того как игра пересобирает массивы текстур блоков, сообщает, что сейчас лежит в атласе непрозрачных блоков.
    /// </summary>
    [HarmonyPatch(typeof(MeshDescription), "ReloadTextureArrays")]
    public static class BlockAtlasProbePatch
    {
        private const int MaxReports = 4;
        /// <summary>
        /// Static count of reports made; it is never reset, so the limit holds for the whole
        /// process.
        /// </summary>
        private static int reports;

        private static void Postfix()
        {
            if (reports >= MaxReports)
            {
                return;
            }

            // Counted before logging, so a report that throws still uses up one of the four.
            reports++;
            // Exceptions are caught here so they never escape the postfix into the reload call.
            try
            {
                LogOpaqueAtlas(reports);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[NecromancerTome] BlockAtlasProbe: measurement #" + reports + " failed harmlessly: " + e.Message);
            }
        }

        /// <summary>
        /// Пишет отчёт по атласу непрозрачных блоков одной строкой журнала.
        /// </summary>
        public static void LogOpaqueAtlas(int report)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[NecromancerTome] BlockAtlasProbe #" + report + ": opaque block atlas");

            // Each early exit still logs the header plus the reason, so a call that comes too
            // early remains visible in the log.
            if (MeshDescription.meshes == null)
            {
                sb.AppendLine("  MeshDescription.meshes is null - too early");
                Debug.Log(sb.ToString());
                return;
            }
            // Index 0 is read as the opaque mesh, matching the MESH_OPAQUE label in the message
            // below.
            MeshDescription mesh = MeshDescription.meshes[0];
            if (mesh == null)
            {
                sb.AppendLine("  MESH_OPAQUE is null - too early");
                Debug.Log(sb.ToString());
                return;
            }

            TextureAtlasBlocks atlas = mesh.textureAtlas as TextureAtlasBlocks;
            if (atlas == null)
            {
                sb.AppendLine("  textureAtlas is " + (mesh.textureAtlas == null ? "null" : mesh.textureAtlas.GetType().Name) + ", expected TextureAtlasBlocks");
                Debug.Log(sb.ToString());
                return;
            }

            sb.AppendLine("  uvMapping entries: " + (atlas.uvMapping == null ? "null" : atlas.uvMapping.Length.ToString()));

            Describe(sb, "diffuse ", atlas.diffuseTexture);
            Describe(sb, "normal  ", atlas.normalTexture);
            Describe(sb, "specular", atlas.specularTexture);

            // The paint table may not exist yet on early reloads, so its absence is reported
            // instead of counted.
            if (BlockTextureData.list == null)
            {
                sb.AppendLine("  paint table: not built yet (painting.xml loads later)");
            }
            else
            {
                int used = 0, free = 0;
                for (int i = 0; i < BlockTextureData.list.Length; i++)
                {
                    // A null entry counts as a free paint slot, and a non-null entry as used.
                    if (BlockTextureData.list[i] == null) { free++; } else { used++; }
                }
                sb.AppendLine("  paint slots: " + used + " used, " + free + " free, " + BlockTextureData.list.Length + " total");
            }

            Debug.Log(sb.ToString());
        }

        private static void Describe(StringBuilder sb, string label, Texture texture)
        {
            if (texture == null)
            {
                sb.AppendLine("  " + label + ": null");
                return;
            }
            // Textures that are not arrays get only their type and size; arrays also report slice
            // count, formats, mip count and readability.
            Texture2DArray array = texture as Texture2DArray;
            if (array == null)
            {
                sb.AppendLine("  " + label + ": " + texture.GetType().Name + " (expected Texture2DArray) " + texture.width + "x" + texture.height);
                return;
            }
            sb.AppendLine("  " + label + ": " + array.width + "x" + array.height + " slices=" + array.depth + " format=" + array.format + " graphicsFormat=" + array.graphicsFormat + " mips=" + array.mipmapCount + " readable=" + array.isReadable);
        }
    }
}
