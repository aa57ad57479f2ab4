using UnityEngine;

public class GridInteractable : MonoBehaviour
{
    public static string RESPONSE_ACTION_OPEN = "action.open";
    public static string RESPONSE_ACTION_CLOSE = "action.close";
    public static string RESPONSE_ACTION_TRIGGER = "action.trigger";
    public static string RESPONSE_ACTION_DESTROY = "action.destroy";
    public static string RESPONSE_ACTION_PICKUP = "action.pickup";
    public static string RESPONSE_REACTION_DAMAGED = "reaction.damaged";
    public static string RESPONSE_STATE_OPEN = "state.open";
    public static string RESPONSE_STATE_CLOSED = "state.closed";

    [SerializeField]
    private string objectId;

    [SerializeField]
    private string objectType;

    [SerializeField]
    private ResponseEventsHandler responseHandler;

    [SerializeField]
    [Tooltip("Seconds to keep this GameObject active after action.destroy response, so Animations/VFX/SFX can play. 0 = hide immediately.")]
    private float destroyedResponseDuration = 0f;

    [SerializeField]
    [Tooltip("Lock hardware shown while the object is locked (the door's padlock); it breaks off the moment the lock goes.")]
    private GridPadlock padlock;

    // True while the object is shown open, so repeated opens don't replay the
    // open response and a close only plays when something was open.
    bool hasOpened;

    public string ObjectId => objectId;

    public string ObjectType => objectType;

    public void Initialize(string id, string type)
    {
        objectId = id;
        objectType = type;
    }

    public virtual void SetInitialState(RoomObjectState state)
    {
        // The padlock is initial state like openness: set it from the room, no animations.
        if (padlock != null) padlock.SetLocked(state != null && state.Locked);

        if (state == null || !state.IsOpen) return;

        // Marked open here so that a later OnOpened does not replay the open animation for a door
        // that was already open on entry.
        hasOpened = true; // entered the room open
        ActivateResponse(RESPONSE_STATE_OPEN);
    }

    public virtual void OnDestroyed()
    {
        Debug.Log($"[GridInteractable] {objectId} destroyed");
        ActivateResponse(RESPONSE_ACTION_DESTROY);
        // Zero or a negative duration hides the object at once, which can cut off the destroy
        // response.
        if (destroyedResponseDuration <= 0f)
        {
            gameObject.SetActive(false);
        }
        else
        {
            // The object stays active for the duration so the response can play, and is then
            // destroyed, not just hidden.
            Destroy(gameObject, destroyedResponseDuration);
        }
    }

    public virtual void OnDamaged()
    {
        Debug.Log($"[GridInteractable] {objectId} damaged");
        ActivateResponse(RESPONSE_REACTION_DAMAGED);
    }

    public virtual void OnPickedUp()
    {
        Debug.Log($"[GridInteractable] {objectId} picked up");
        ActivateResponse(RESPONSE_ACTION_PICKUP);
    }

    public virtual void OnTriggered()
    {
        Debug.Log($"[GridInteractable] {objectId} triggered");
        ActivateResponse(RESPONSE_ACTION_TRIGGER);
    }

    public virtual void OnOpened()
    {
        Debug.Log($"[GridInteractable] {objectId} opened");
        if (hasOpened) // re-open: the open response already ran once
        {
            if (padlock != null) padlock.BreakOff(); // a lock turn that reports late still unlocks it
            return;
        }
        hasOpened = true;
        // the padlock (if any) breaks off first, then the open response plays
        if (padlock != null) padlock.BreakOff(PlayOpenResponse);
        else PlayOpenResponse();
    }

    void PlayOpenResponse()
    {
        // Checked again because a close can come before the padlock finishes; a door closed by
        // then does not play the open response.
        if (hasOpened) ActivateResponse(RESPONSE_ACTION_OPEN);
    }

    public virtual void OnUnlocked()
    {
        Debug.Log($"[GridInteractable] {objectId} unlocked");
        if (padlock != null) padlock.BreakOff();
    }

    public virtual void OnClosed()
    {
        Debug.Log($"[GridInteractable] {objectId} closed");
        if (!hasOpened) return; // entry state was closed; nothing on screen to close
        hasOpened = false;
        ActivateResponse(RESPONSE_ACTION_CLOSE);
    }

    public virtual void OnActionConsumed(string actionId)
    {
        Debug.Log($"[GridInteractable] {objectId} action '{actionId}' consumed");
        if (string.IsNullOrEmpty(actionId)) return;
        // Consumed ids map to the "action." response names, so an id such as "open" reuses
        // RESPONSE_ACTION_OPEN.
        ActivateResponse($"action.{actionId}");
    }

    protected bool ActivateResponse(string responseName)
    {
        if (string.IsNullOrEmpty(responseName) || responseHandler == null) return false;
        // Returns false when nothing is configured; otherwise the handler's own result comes back.
        return responseHandler.ActivateResponse(responseName);
    }
}
