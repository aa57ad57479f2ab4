using System;

namespace Syretec.Twitch
{
    /// <summary>The response naming the linked Twitch login.</summary>
    [Serializable]
    public sealed class LinkTwitchResponse
    {
        /// <summary>
        /// The field's name has to match the JSON key for Unity's JsonUtility.
        /// </summary>
        public string login;
    }
}
