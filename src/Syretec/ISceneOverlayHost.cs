/*
 * Gives overlays a RectTransform layer to draw into and an event raised when the scene changes.
 */
using System;
using UnityEngine;

namespace Syretec
{
    public interface ISceneOverlayHost
    {
        RectTransform Layer { get; }
        event Action SceneChanged;
    }
}
