/*
 * Shows a player's song or sound effect play for a given performer entry.
 */
using UnityEngine;

namespace Syretec
{
    public interface IMusicPerformancePresenter
    {
        void PresentSongPlay(string playerId, MusicPerformerEntry performer);
        void PresentSoundEffectPlay(string playerId, MusicPerformerEntry performer);
    }
}
