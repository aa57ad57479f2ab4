using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Syretec.VoteCombat.UI;

/// <summary>
/// A standalone title plaque showing a room code on a host screen, built at
/// runtime from Addressable art and released when the screen is destroyed.
/// </summary>
[DisallowMultipleComponent]
public sealed class InGameCodeBanner : MonoBehaviour
{
    private const string BoardArtPath = "Assets/MelsaVik/UI/VoteCombat/Board/VoteCombatBoardArt.asset";
    private const string LetteringFontPath = "Assets/MelsaVik/Fonts/DarumadropOne SDF.asset";

    private AsyncOperationHandle<VoteCombatBoardArt> art;
    private AsyncOperationHandle<TMPro.TMP_FontAsset> lettering;
    private VoteCombatBoardRoomCode plaque;

    /// <summary>The plaque itself; callers size/anchor it inside their layout.</summary>
    public VoteCombatBoardRoomCode Plaque => plaque;

    public void Show(string code)
    {
        // Builds lazily on first Show; if loading fails, the next Show tries again.
        if (plaque == null && !Build())
        {
            return;
        }

        plaque.Show(code, Vector2.zero, VoteCombatBoardLayout.RoomCodeSize.y, 0.88f,
                    false,
                    VoteCombatBoardLayout.RoomCodeSize.x);
    }

    private bool Build()
    {
        try
        {
            art = Addressables.LoadAssetAsync<VoteCombatBoardArt>(BoardArtPath);
            lettering = Addressables.LoadAssetAsync<TMPro.TMP_FontAsset>(LetteringFontPath);

            // Blocks the main thread until both assets load, so the plaque exists before Show
            // continues.
            VoteCombatBoardArt boardArt = art.WaitForCompletion();
            TMPro.TMP_FontAsset voteCombatLettering = lettering.WaitForCompletion();
            if (boardArt == null || voteCombatLettering == null)
            {
                throw new MissingReferenceException("[InGameCodeBanner] The plaque's art or lettering did not load.");
            }

            plaque = VoteCombatBoardRoomCode.Create(transform, boardArt, voteCombatLettering);

            // Anchored and pivoted at the parent's top-right corner.
            RectTransform rect = plaque.RectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            return true;
        }
        catch (System.Exception exception)
        {
            // UI decoration: never fail the screen over it.
            Debug.LogException(exception, this);
            // Drops whatever handles were obtained so a failed build leaks no Addressable
            // references.
            Release();
            return false;
        }
    }

    private void OnDestroy()
    {
        Release();
    }

    private void Release()
    {
        if (art.IsValid())
        {
            Addressables.Release(art);
        }
        if (lettering.IsValid())
        {
            Addressables.Release(lettering);
        }
        // Reset to default so IsValid is false and a second Release does nothing.
        art = default;
        lettering = default;
    }
}
