namespace NecromancerTome
{
    // Собственные данные Пирамиды стража в потоке тайл-энтити:
    // EffectOn, затем ZoneShown - в том порядке, в каком их читает TEFeaturePyramidWard.Read.
    public static class PyramidWardWriteHelper
    {
        /// <summary>
        /// Only these two bools are written. A new field must take the same position in
        /// TEFeaturePyramidWard.Read, or every later value is misread.
        /// </summary>
        public static void Write(PooledBinaryWriter _bw, bool _effectOn, bool _zoneShown)
        {
            _bw.Write(_effectOn);
            _bw.Write(_zoneShown);
        }
    }
}
