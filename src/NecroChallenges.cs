/*
 * Names the challenge stats the mod credits and credits them through the quest event manager.
 */
namespace NecromancerTome
{
    public static class NecroChallenges
    {
        public const string PossessZombie = "necroStatPossessZombie";
        public const string PossessPet = "necroStatPossessPet";
        public const string LivingBomb = "necroStatLivingBomb";
        public const string SnakeKill = "necroStatSnakeKill";
        public const string MindPalace = "necroStatMindPalace";

        public static void Award(string _stat, int _count = 1)
        {
            // Does nothing when QuestEventManager.Current is null.
            global::QuestEventManager.Current?.ChallengeAwardCredited(_stat, _count);
        }
    }
}
