/*
 * Takes data messages by kind, reports whether it is busy, and is started with Begin.
 */
using System.Collections.Generic;

namespace Syretec
{
    public interface IPlayerGmStage
    {
        void Handle(string kind, Dictionary<string, object> data);
        bool Busy { get; }
        void Begin();
    }
}
