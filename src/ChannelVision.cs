/*
 * Fades the local player's Greyscale screen effect to full strength on Begin and back to zero on
 * End, each over FadeSeconds.
 */
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Видение тайного мира: плавно накладывает и снимает серый фильтр экрана игрока.
    /// </summary>
    public static class ChannelVision
    {
        public const float FadeSeconds = 3f;
        public static readonly string[] EffectNames = { "Greyscale" };
        /// <summary>
        /// Matched to EffectNames by index, so it must be at least as long.
        /// </summary>
        public static readonly float[] EffectIntensities = { 1f };

        public static void Begin(EntityPlayerLocal _player)
        {
            Apply(_player, true);
        }

        public static void End(EntityPlayerLocal _player)
        {
            Apply(_player, false);
        }

        public static void Apply(EntityPlayerLocal _player, bool _fullStrength)
        {
            // With no player or no screen effect manager the call does nothing.
            if (_player == null || _player.ScreenEffectManager == null)
            {
                return;
            }
            for (int i = 0; i < EffectNames.Length; i++)
            {
                float strength = _fullStrength ? EffectIntensities[i] : 0f;
                _player.ScreenEffectManager.SetScreenEffect(EffectNames[i], strength, FadeSeconds);
            }
        }
    }
}
