/*
 * Forwards each UI move event's direction to the Handler, if one is set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class MoveDirectionRelay : MonoBehaviour, IMoveHandler {
    public Action<MoveDirection> Handler { get; set; }

    public void OnMove(AxisEventData eventData) {
        Handler?.Invoke(eventData.moveDir);
    }
}
