/*
 * Fades to black and back in over given seconds, and requests a scene load.
 */
using System.Collections;

namespace Syretec
{
    public interface ISceneHandoffView
    {
        IEnumerator FadeToBlack(float seconds);
        IEnumerator FadeIn(float seconds);
        void RequestSceneLoad();
    }
}
