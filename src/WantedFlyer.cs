/*
 * Gives a flyer's select button explicit navigation, so each direction moves only to the given
 * Selectable and a null one blocks movement that way.
 */
using UnityEngine;
using UnityEngine.UI;

public class WantedFlyer : MonoBehaviour
{
    public Button selectFlyerButton;

    public void SetExplicitUINavigation(Selectable upDirection, Selectable downDirection, Selectable leftDirection, Selectable rightDirection)
    {
        Navigation navigation = new Navigation();
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = upDirection;
        navigation.selectOnDown = downDirection;
        navigation.selectOnLeft = leftDirection;
        navigation.selectOnRight = rightDirection;
        selectFlyerButton.navigation = navigation;
    }
}
