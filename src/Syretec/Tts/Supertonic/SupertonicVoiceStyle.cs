namespace Syretec.Tts.Supertonic
{
    // One supertonic voice: the two style tensors the model requires, as flattened float
    // arrays with their shapes.
    public sealed class SupertonicVoiceStyle
    {
        public string Name { get; }
        public float[] Ttl { get; }       // flattened, length = product of TtlShape
        public long[] TtlShape { get; }
        public float[] Dp { get; }        // flattened, length = product of DpShape
        public long[] DpShape { get; }

        /// <summary>
        /// Arrays are stored as passed, not copied, so later changes to them change this voice.
        /// </summary>
        public SupertonicVoiceStyle(string name, float[] ttl, long[] ttlShape, float[] dp, long[] dpShape)
        {
            Name = name;
            Ttl = ttl;
            TtlShape = ttlShape;
            Dp = dp;
            DpShape = dpShape;
        }
    }
}
