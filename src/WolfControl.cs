namespace NecromancerTome
{
    // волк-питомец, в которого можно вселиться
    public static class WolfControl
    {
        public const string ClassName = "necroZombieWolf";

        public static bool Is(EntityAlive _e)
        {
            EntityClass rec;
            // False for null or for a class missing from the list. The match is by class name.
            return _e != null && EntityClass.list.TryGetValue(_e.entityClass, out rec) && rec != null && rec.entityClassName == ClassName;
        }
    }

    // пока игрок сидит в волке, сетка рюкзака стоит за сумку волка (номер слота рюкзака - номер слота сумки)
    public static class WolfBagBackpack
    {
        public static bool On
        {
            // True only while possession is active and the possessed body is the wolf.
            get { return Possession.Active && WolfControl.Is(Possession.Body); }
        }
    }
}
