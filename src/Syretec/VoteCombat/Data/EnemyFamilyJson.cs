/*
 * Field-for-field JSON shape holding a member list and two string-keyed maps.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Data
{
    public sealed class EnemyFamilyJson
    {
        public List<string> members;
        public Dictionary<string, List<string>> ladder;
        public Dictionary<string, string> minionFamily;
    }
}
