using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The Hall of Heroes presentation boundary.
    /// </summary>
    public interface IHallOfHeroesPresenter
    {
        /// <summary>
        /// The coroutines below are meant to be yielded in sequence by the caller.
        /// </summary>
        IEnumerator Enter();

        IEnumerator Say(IReadOnlyList<ScriptedLine> lines);

        /// <summary>
        /// Shows a new round. UpdateRound changes the round after that.
        /// </summary>
        void ShowRound(GroupDrawingRound round, string caption);

        /// <summary>The caption and timer over the round that is already showing.</summary>
        void UpdateRound(GroupDrawingRound round, float secondsLeft);

        void EndRound();

        void HideLiveDrawing();

        /// <summary>
        /// Creates a texture from PNG bytes. That texture is owned here, so pass it to
        /// ReleaseDrawing.
        /// </summary>
        Texture LoadDrawing(byte[] png);

        /// <summary>
        /// Loads the image asynchronously and passes it to loaded when done.
        /// </summary>
        void LoadDrawingFile(string path, Action<Texture> loaded);

        /// <summary>Destroys any texture this presenter minted. Never called on a borrowed one.</summary>
        void ReleaseDrawing(Texture drawing);

        /// <summary>
        /// stoneAt supplies each stone's content on demand, indexed by a long stone number.
        /// </summary>
        void SetWall(Func<long, HallOfHeroesStoneContent> stoneAt);

        IEnumerator TravelToStone(long stone);

        /// <summary>
        /// Starts the pan back without waiting, unlike TravelToStone.
        /// </summary>
        void StartPanBack(long fromStone);
    }
}
