/*
 * Loads the shared execution-order portraits prefab under the given parent, binds its manager to
 * the source, and tears both down on Hide. The manager and loading fields together stop a second
 * Show from loading again while one is bound or still awaiting.
 */
using Syretec;
using UnityEngine;

/// <summary>
/// The exploration client wires the shared combat execution-order panel
/// into the grid screen.
/// </summary>
public class GridTurnOrderPortraitsPresenter
{
    const string PortraitsPrefabAddress = "Assets/MelsaVik/Prefabs/UI/Combat/PortraitsManager.prefab";

    readonly IExecutionOrderSource source;
    readonly Transform parent;

    ExecutionOrderPortraitsManager manager;
    bool loading;

    public GridTurnOrderPortraitsPresenter(IExecutionOrderSource source, Transform parent)
    {
        this.source = source;
        this.parent = parent;
    }

    public async void Show()
    {
        // A Show arriving while the await below is pending returns here.
        if (manager != null || loading)
            return;

        loading = true;
        var instance = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
            PortraitsPrefabAddress, parent);
        // Cleared before the checks, so a failed load lets a later Show try again.
        loading = false;
        if (instance == null)
        {
            Debug.LogWarning(
                "[GridTurnOrderPortraitsPresenter] Failed to load execution-order portraits prefab.");
            return;
        }

        manager = instance.GetComponentInChildren<ExecutionOrderPortraitsManager>(true);
        // The manager field stays null here, so a later Show retries.
        if (manager == null)
        {
            Debug.LogWarning(
                "[GridTurnOrderPortraitsPresenter] Portraits prefab has no ExecutionOrderPortraitsManager.");
            return;
        }

        manager.Bind(source);
    }

    public void Hide()
    {
        if (manager != null)
        {
            manager.Unbind();
            manager = null;
        }

        // Runs whether or not binding succeeded.
        AddressablePrefabService.Instance.DestroySingleton(PortraitsPrefabAddress);
    }
}
