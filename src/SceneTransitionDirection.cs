public enum SceneTransitionDirection // for quest characters' enter and exit directions
{
    /// <summary>
    /// Nearside is 0, the enum default.
    /// </summary>
    Nearside,
    Farside,
    Leftside,
    Rightside
}
