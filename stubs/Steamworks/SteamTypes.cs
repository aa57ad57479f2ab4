// Stand-in for Steamworks.NET (the Steam client API): the handle types, callback payload structs,
// enums and delegates the game uses. Plain data; the behaviour lives in SteamAPI.cs and beside it.
using System;
using System.Text;

namespace Steamworks
{
    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object obj) => obj is AppId_t other && Equals(other);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();
        public static bool operator ==(AppId_t a, AppId_t b) => a.m_AppId == b.m_AppId;
        public static bool operator !=(AppId_t a, AppId_t b) => a.m_AppId != b.m_AppId;
    }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public struct PublishedFileId_t : IEquatable<PublishedFileId_t>
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }

        public bool Equals(PublishedFileId_t other) => m_PublishedFileId == other.m_PublishedFileId;
        public override bool Equals(object obj) => obj is PublishedFileId_t other && Equals(other);
        public override int GetHashCode() => m_PublishedFileId.GetHashCode();
        public override string ToString() => m_PublishedFileId.ToString();
        public static bool operator ==(PublishedFileId_t a, PublishedFileId_t b) => a.m_PublishedFileId == b.m_PublishedFileId;
        public static bool operator !=(PublishedFileId_t a, PublishedFileId_t b) => a.m_PublishedFileId != b.m_PublishedFileId;
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0UL);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object obj) => obj is SteamAPICall_t other && Equals(other);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public override string ToString() => m_SteamAPICall.ToString();
        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall == b.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall != b.m_SteamAPICall;
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0u);

        public uint m_HAuthTicket;

        public HAuthTicket(uint value)
        {
            m_HAuthTicket = value;
        }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public override string ToString() => m_HAuthTicket.ToString();
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket == b.m_HAuthTicket;
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket != b.m_HAuthTicket;
    }

    public struct UGCUpdateHandle_t : IEquatable<UGCUpdateHandle_t>
    {
        /// <summary>
        /// Invalid is 0 in this stub, unlike Steamworks.NET, where it has all bits set
        /// (0xffffffffffffffff). Compare with Invalid rather than with a number. StartItemUpdate
        /// here hands out handles from 1 up.
        /// </summary>
        public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(0UL);

        public ulong m_UGCUpdateHandle;

        public UGCUpdateHandle_t(ulong value)
        {
            m_UGCUpdateHandle = value;
        }

        public bool Equals(UGCUpdateHandle_t other) => m_UGCUpdateHandle == other.m_UGCUpdateHandle;
        public override bool Equals(object obj) => obj is UGCUpdateHandle_t other && Equals(other);
        public override int GetHashCode() => m_UGCUpdateHandle.GetHashCode();
        public override string ToString() => m_UGCUpdateHandle.ToString();
        public static bool operator ==(UGCUpdateHandle_t a, UGCUpdateHandle_t b) => a.m_UGCUpdateHandle == b.m_UGCUpdateHandle;
        public static bool operator !=(UGCUpdateHandle_t a, UGCUpdateHandle_t b) => a.m_UGCUpdateHandle != b.m_UGCUpdateHandle;
    }

    /// <summary>Steam's result codes (the numbers Steam documents for them).</summary>
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultFileNotFound = 9,
        k_EResultAccessDenied = 15,
        k_EResultTimeout = 16,
        k_EResultBanned = 17,
        k_EResultServiceUnavailable = 20,
        k_EResultInsufficientPrivilege = 24,
        k_EResultLimitExceeded = 25,
    }

    [Flags]
    public enum EItemState
    {
        k_EItemStateNone = 0,
        k_EItemStateSubscribed = 1,
        k_EItemStateLegacyItem = 2,
        k_EItemStateInstalled = 4,
        k_EItemStateNeedsUpdate = 8,
        k_EItemStateDownloading = 16,
        k_EItemStateDownloadPending = 32,
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeCommunity = 0,
        k_EWorkshopFileTypeMicrotransaction = 1,
        k_EWorkshopFileTypeCollection = 2,
    }

    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0,
        k_EOverlayToStoreFlag_AddToCart = 1,
        k_EOverlayToStoreFlag_AddToCartAndShow = 2,
    }

    public enum EActivateGameOverlayToWebPageMode
    {
        k_EActivateGameOverlayToWebPageMode_Default = 0,
        k_EActivateGameOverlayToWebPageMode_Modal = 1,
    }

    /// <summary>Numbered like the game's own WorkshopVisibility (Public, FriendsOnly, Private, Unlisted).</summary>
    public enum ERemoteStoragePublishedFileVisibility
    {
        k_ERemoteStoragePublishedFileVisibilityPublic = 0,
        k_ERemoteStoragePublishedFileVisibilityFriendsOnly = 1,
        k_ERemoteStoragePublishedFileVisibilityPrivate = 2,
        k_ERemoteStoragePublishedFileVisibilityUnlisted = 3,
    }

    public enum EItemUpdateStatus
    {
        k_EItemUpdateStatusInvalid = 0,
        k_EItemUpdateStatusPreparingConfig = 1,
        k_EItemUpdateStatusPreparingContent = 2,
        k_EItemUpdateStatusUploadingContent = 3,
        k_EItemUpdateStatusUploadingPreviewFile = 4,
        k_EItemUpdateStatusCommittingChanges = 5,
    }

    public delegate void SteamAPIWarningMessageHook_t(int nSeverity, StringBuilder pchDebugText);

    // ---- callback payloads ----

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        /// <summary>A fixed-size buffer; only the first m_cubTicket bytes are the ticket.</summary>
        public byte[] m_rgubTicket;
    }

    public struct ItemInstalled_t
    {
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct DownloadItemResult_t
    {
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct DeleteItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
    }
}
