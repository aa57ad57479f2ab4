/*
 * Calls the player controller's TickMovement with each frame's delta time, from a coroutine that
 * ends once isRoomActive reports false.
 */
using System;
using System.Collections;
using UnityEngine;

// Ticks the player controller's movement every frame while the room is active.
public class MovementTickLoop
{
    readonly ICoroutineRunner coroutineRunner;
    readonly Func<bool> isRoomActive;
    readonly GridPlayerController playerController;
    Coroutine coroutine;

    public MovementTickLoop(ICoroutineRunner coroutineRunner, Func<bool> isRoomActive, GridPlayerController playerController)
    {
        this.coroutineRunner = coroutineRunner;
        this.isRoomActive = isRoomActive;
        this.playerController = playerController;
    }

    public void Start()
    {
        // Stopping first means repeated Start calls never run two loops that would tick movement
        // twice per frame.
        Stop();
        coroutine = coroutineRunner.StartCoroutine(Loop());
    }

    public void Stop()
    {
        if (coroutine != null)
        {
            coroutineRunner.StopCoroutine(coroutine);
            coroutine = null;
        }
    }

    IEnumerator Loop()
    {
        // Checked once per frame; after it turns false, movement stays unticked until Start is
        // called again.
        while (isRoomActive())
        {
            playerController?.TickMovement(Time.deltaTime);
            yield return null;
        }
    }
}
