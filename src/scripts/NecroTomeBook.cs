/*
 * Holds the tome's window group name and a fixed, ordered list of chapters. Each chapter has
 * localization keys for its title and pages, an optional image or video path, and an unlock
 * predicate. Open shows the window for a local player. Each predicate runs against the given
 * player when called, so it reflects the current state. It tests a player custom variable, whether
 * a summoning recipe is unlocked, or the current world day.
 */
using System;
using System.Collections.Generic;

namespace NecromancerTome
{
    /// <summary>
    /// The tome window: chapters with their page keys, optional image or video, and the
    /// condition under which each chapter is unlocked.
    /// </summary>
    public static class NecroTomeBook
    {
        /// <summary>
        /// Name of the UI window group that Open asks the player's window manager to open.
        /// </summary>
        public const string WindowGroup = "necroTome";
        /// <summary>
        /// Custom variable read from the player's buffs; the letter chapter unlocks only while it
        /// is above zero.
        /// </summary>
        public const string LetterReadCVar = "necroTomeLetterRead";
        /// <summary>
        /// The tide chapter unlocks once the whole days computed from world time reach this value,
        /// i.e. from day 5 on.
        /// </summary>
        public const int TideChapterDay = 5;

        public class Chapter
        {
            /// <summary>
            /// Localization key, not display text; the same holds for PageKeys.
            /// </summary>
            public string TitleKey;
            public string[] PageKeys;
            /// <summary>
            /// Takes the local player and returns whether the chapter is open to them; every shown
            /// chapter sets it.
            /// </summary>
            public Func<EntityPlayerLocal, bool> Unlocked;
            public string Image;
            public string Video;
            /// <summary>
            /// Set to true on every shown chapter that has an Image.
            /// </summary>
            public bool ImageTop;
        }

        /// <summary>
        /// The readonly field fixes the list reference, but its contents can still be changed at
        /// run time. Chapters appear in the order written here.
        /// </summary>
        public static readonly List<Chapter> Chapters = new List<Chapter>
        {
            new Chapter
            {
                // The letter chapter is the only shown chapter with a video instead of an image.
                TitleKey = "necroTomeLetterTitle",
                PageKeys = new[] { "noteDuke01Desc" },
                Video = "@modfolder(NecromancerTome):Video/DukeNoteFlashback.mp4",
                Unlocked = _p => _p.Buffs.GetCustomVar(LetterReadCVar) > 0f,
            },
            new Chapter
            {
                TitleKey = "necroTomeCh1Title",
                PageKeys = new[] { "necroTomeCh1P1", "necroTomeCh1P2", "necroTomeCh1P3", "necroTomeCh1P4" },
                Unlocked = _p => true,
            },
            new Chapter
            {
                TitleKey = "necroTomeKnifeTitle",
                PageKeys = new[] { "necroTomeKnifeP1", "necroTomeKnifeP2", "necroTomeKnifeP3" },
                Image = "@modfolder(NecromancerTome):Textures/necroTomeKnife.png",
                ImageTop = true,
                Unlocked = _p => true,
            },
            new Chapter
            {
                TitleKey = "necroTomePossessTitle",
                PageKeys = new[] { "necroTomePossessP1", "necroTomePossessP2", "necroTomePossessP3", "necroTomePossessP4" },
                Unlocked = _p => true,
            },
            new Chapter
            {
                TitleKey = "necroTomeRatTitle",
                PageKeys = new[] { "necroTomeRatP1", "necroTomeRatP2", "necroTomeRatP3" },
                Image = "@modfolder(NecromancerTome):Textures/necroTomeRat.png",
                ImageTop = true,
                Unlocked = _p => true,
            },
            new Chapter
            {
                TitleKey = "necroTomeDogTitle",
                PageKeys = new[] { "necroTomeDogP1", "necroTomeDogP2", "necroTomeDogP3" },
                Image = "@modfolder(NecromancerTome):Textures/necroTomeDog.png",
                ImageTop = true,
                Unlocked = _p => RecipeUnlocked(_p, "bookSummonZombieDog"),
            },
            new Chapter
            {
                TitleKey = "necroTomeVultureTitle",
                PageKeys = new[] { "necroTomeVultureP1", "necroTomeVultureP2", "necroTomeVultureP3" },
                Image = "@modfolder(NecromancerTome):Textures/necroTomeVulture.png",
                ImageTop = true,
                Unlocked = _p => RecipeUnlocked(_p, "bookSummonZombieGriffin"),
            },
            new Chapter
            {
                TitleKey = "necroTomeWolfTitle",
                PageKeys = new[] { "necroTomeWolfP1", "necroTomeWolfP2", "necroTomeWolfP3" },
                Image = "@modfolder(NecromancerTome):Textures/necroTomeWolf.png",
                ImageTop = true,
                Unlocked = _p => RecipeUnlocked(_p, "bookSummonZombieWolf"),
            },
            new Chapter
            {
                TitleKey = "necroTomeBearTitle",
                PageKeys = new[] { "necroTomeBearP1", "necroTomeBearP2", "necroTomeBearP3" },
                Image = "@modfolder(NecromancerTome):Textures/necroTomeBear.png",
                ImageTop = true,
                Unlocked = _p => RecipeUnlocked(_p, "bookSummonZombieBear"),
            },
            new Chapter
            {
                TitleKey = "necroTomeTideTitle",
                PageKeys = new[] { "necroTomeTideP1", "necroTomeTideP2", "necroTomeTideP3" },
                Image = "@modfolder(NecromancerTome):Textures/necroTomeTide.png",
                ImageTop = true,
                Unlocked = _p => GameUtils.WorldTimeToDays(_p.world.worldTime) >= TideChapterDay,
            },
        };

        /// <summary>
        /// Returns false when no recipe has that name, so a missing recipe leaves the chapter
        /// locked rather than throwing.
        /// </summary>
        private static bool RecipeUnlocked(EntityPlayerLocal _p, string _item)
        {
            var recipe = CraftingManager.GetRecipe(_item);
            // IsUnlocked is checked per player, so each player sees their own unlocks.
            return recipe != null && recipe.IsUnlocked(_p);
        }

        public static void Open(EntityPlayerLocal _player)
        {
            // If no UI exists for the player, the null-conditional makes the call do nothing.
            LocalPlayerUI.GetUIForPlayer(_player)?.windowManager.Open(WindowGroup, true);
        }
    }
}
