/*
 * Reorders the flyers placed under the grid each time the menu is shown and fills two preview
 * slots with random flyer prefabs at start. After each reorder the layout is rebuilt and every
 * flyer's button gets explicit up, down, left and right links from its new position, so
 * directional input follows the visible grid. The default selection is the grid's first child,
 * which after a shuffle is a random flyer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class WantedBoardMenu : MenuPanelController
{
    public GridLayoutGroup gridLayoutGroup;
    public List<WantedFlyer> allWantedFlyerPrefabs;
    public GameObject randomWantedFlyerPreview1;
    public GameObject randomWantedFlyerPreview2;

    public override void Start()
    {
        base.Start();
        GenerateRandomWantedFlyerPreviews();
    }

    public override void ShowMenu(float delayToFadeIn, float fadeInTime)
    {
        base.ShowMenu(delayToFadeIn, fadeInTime);
        ShuffleWantedFlyers();
    }

    public void GenerateRandomWantedFlyerPreviews()
    {
        // Two entries are needed, one per preview slot; with fewer, the slots keep whatever
        // children they already hold.
        if (allWantedFlyerPrefabs == null || allWantedFlyerPrefabs.Count < 2)
        {
            Debug.LogWarning("WantedBoardMenu: Not enough wanted flyer prefabs to generate previews.");
            return;
        }

        foreach (Transform child in randomWantedFlyerPreview1.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (Transform child in randomWantedFlyerPreview2.transform)
        {
            Destroy(child.gameObject);
        }

        // Sorting a copy by a fresh random key per element gives a random order, so the first two
        // entries are two different list entries.
        var selectedFlyers = allWantedFlyerPrefabs.OrderBy(x => UnityEngine.Random.value).ToList();
        var flyer1 = selectedFlyers[0];
        var flyer2 = selectedFlyers[1];
        Instantiate(flyer1, randomWantedFlyerPreview1.transform);
        Instantiate(flyer2, randomWantedFlyerPreview2.transform);
    }

    public void ShuffleWantedFlyers()
    {
        // A random key per child shuffles the grid's direct children, and writing each new index
        // back with SetSiblingIndex makes the layout group place them in that order.
        var allFlyers = gridLayoutGroup.transform.Cast<Transform>().ToList().OrderBy(x => UnityEngine.Random.value).ToList();

        for (int i = 0; i < allFlyers.Count; i++)
        {
            allFlyers[i].SetSiblingIndex(i);
        }
        
        LayoutRebuilder.ForceRebuildLayoutImmediate(gridLayoutGroup.GetComponent<RectTransform>());
        RefreshExplicitUINavigation();
    }

    public void RefreshExplicitUINavigation()
    {
        if (gridLayoutGroup == null || gridLayoutGroup.transform.childCount == 0)
            return;

        var allFlyers = new List<WantedFlyer>();
        for (int i = 0; i < gridLayoutGroup.transform.childCount; i++)
        {
            // Children without a WantedFlyer are skipped, so the indices below count only flyers.
            var wantedFlyer = gridLayoutGroup.transform.GetChild(i).GetComponent<WantedFlyer>();
            if (wantedFlyer != null)
                allFlyers.Add(wantedFlyer);
        }

        int totalFlyers = allFlyers.Count;
        int columns = gridWidth;
        // Rows round up: 7 flyers in 3 columns give (7 + 2) / 3 = 3 rows.
        int rows = (totalFlyers + columns - 1) / columns;

        for (int i = 0; i < totalFlyers; i++)
        {
            int currentRow = i / columns;
            int currentColumn = i % columns;

            // -1 marks an edge with no neighbour; it becomes a null link below.
            int upNavigationIndex = currentRow > 0 ? i - columns : -1;
            int downNavigationIndex = (i + columns) < totalFlyers ? i + columns : -1;
            int leftNavigationIndex = currentColumn > 0 ? i - 1 : -1;
            int rightNavigationIndex = (currentColumn < columns - 1) && ((i + 1) < totalFlyers) ? i + 1 : -1;
            
            // The second to last row's down navigation should go to the last row
            if (currentRow == rows-2)
            {
                // With 7 flyers and 3 columns, the last row starts at 6 and holds 1 item, so items
                // 3, 4 and 5 all move down to 6, where 4 and 5 would otherwise have no down link.
                // A full last row changes nothing, and with a single row this case never applies.
                int lastRowStartIndex = (rows-1) * columns;
                int itemsInLastRow = totalFlyers - lastRowStartIndex;
                if (itemsInLastRow > 0)
                {
                    if (currentColumn < itemsInLastRow)
                        downNavigationIndex = lastRowStartIndex + currentColumn;
                    else
                        downNavigationIndex = lastRowStartIndex + itemsInLastRow - 1;
                }
            }
            Selectable upNavigation = upNavigationIndex >= 0 ? allFlyers[upNavigationIndex].selectFlyerButton : null;
            Selectable downNavigation = downNavigationIndex >= 0 ? allFlyers[downNavigationIndex].selectFlyerButton : null;
            Selectable leftNavigation = leftNavigationIndex >= 0 ? allFlyers[leftNavigationIndex].selectFlyerButton : null;
            Selectable rightNavigation = rightNavigationIndex >= 0 ? allFlyers[rightNavigationIndex].selectFlyerButton : null;
                        
            allFlyers[i].SetExplicitUINavigation(upNavigation, downNavigation, leftNavigation, rightNavigation);
        }
    }

    public override GameObject GetDefaultEventSystemSelectedGameObject()
    {
        if (gridLayoutGroup != null && gridLayoutGroup.transform.childCount > 0)
        {
            var firstFlyer = gridLayoutGroup.transform.GetChild(0).GetComponent<WantedFlyer>();
            if (firstFlyer != null)
            {
                return firstFlyer.selectFlyerButton.gameObject;
            }
        }
        return null;
    }

    /// <summary>
    /// The column count used to map a flyer's index to its row and column.
    /// </summary>
    private int gridWidth = 3;
}
