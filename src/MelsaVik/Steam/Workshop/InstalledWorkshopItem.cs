namespace MelsaVik.Steam.Workshop
{
    /// <summary>
    /// One Workshop item that is installed on this client.
    /// </summary>
    public sealed class InstalledWorkshopItem
    {
        /// <summary>
        /// Identifies the item; it is the same id that OpenWorkshopItemPage and DeleteItemAsync
        /// take.
        /// </summary>
        public ulong PublishedFileId;
        public string InstallFolder;
        public ulong SizeOnDisk;
        public uint TimeStamp;
    }
}
