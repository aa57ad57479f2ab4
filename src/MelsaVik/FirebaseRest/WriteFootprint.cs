using System.Collections.Generic;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// The set of keys a queued write covers.
    /// <see cref="CoversAll"/> means "everything under and including the lane
    /// path" and covers any other footprint. A keyed footprint covers another
    /// keyed footprint whose keys are a subset of its own.
    /// </summary>
    public sealed class WriteFootprint
    {
        /// <summary>Null key set means "all keys under the lane path".</summary>
        private readonly HashSet<string> keys;

        public static readonly WriteFootprint CoversAll = new WriteFootprint(null);

        private WriteFootprint(HashSet<string> keys)
        {
            this.keys = keys;
        }

        public static WriteFootprint FromKeys(IEnumerable<string> keys)
        {
            // A null key list means cover-all; an empty list makes a footprint that covers only
            // other empty keyed footprints.
            return keys == null ? CoversAll : new WriteFootprint(new HashSet<string>(keys));
        }

        public bool IsCoversAll => keys == null;

        public bool Covers(WriteFootprint other)
        {
            if (keys == null) return true;
            // A keyed footprint never covers a cover-all footprint.
            if (other == null || other.keys == null) return false;
            return other.keys.IsSubsetOf(keys);
        }
    }
}
