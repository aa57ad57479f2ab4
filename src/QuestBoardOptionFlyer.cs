/*
 * Fills a quest board option from quest data: the title goes to the text, and the favorited icon
 * shows only when the save system marks the quest favorited. The visibility setters toggle each
 * element on its own.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Syretec;

public class QuestBoardOptionFlyer : MonoBehaviour
{

    [SerializeField] public TMP_Text questText;
    [SerializeField] public GameObject questFavoritedIcon;
    [SerializeField] public Image questDartImage;
    public void LoadFromQuestData(QuestData questData)
    {
        Debug.Log("[QuestBoardOptionFlyer] LoadFromQuestData called with " + questData?.Title);

        Debug.Log("[QuestBoardOptionFlyer] GameObject: " + gameObject.name);
        

        // A null quest changes nothing, so the previous title and icon stay.
        if (questData == null)
        {
            return;
        }
        
        questText.text = questData.Title;

        Debug.Log("[QuestBoardOptionFlyer] Quest text set to: " + questText.text);

        // Cleared first so a reused flyer drops an earlier quest's mark; with no save system it
        // stays hidden.
        SetFavoritedIconVisibility(false);
        if (SaveSystemManager.Instance != null)
        {
            if (SaveSystemManager.Instance
            .GetValueOrDefaultForQuestPriorityPreference(questData.QuestId) == QuestPriorityPreference.Favorited)
            {
                SetFavoritedIconVisibility(true);
            }
        }
        
    }

    public void SetElementVisibility(bool textVisible, bool dartVisible)
    {
        SetTextVisibility(textVisible);
        SetDartVisibility(dartVisible);
    }

    public void SetTextVisibility(bool visible)
    {
        questText.gameObject.SetActive(visible);
    }

    public void SetDartVisibility(bool visible)
    {
        // Only the dart may be unassigned; then this does nothing.
        if (questDartImage == null)
        {
            return;
        }

        questDartImage.gameObject.SetActive(visible);
    }

    public void SetFavoritedIconVisibility(bool visible)
    {
        questFavoritedIcon.gameObject.SetActive(visible);
    }
}
