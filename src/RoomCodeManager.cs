using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Requests room codes from the backend and deletes rooms there.
/// <para>
/// This manager communicates with the backend via <see cref="IFunctionsCommunicator"/>.
/// For tests, a mocked communicator can be injected via <see cref="InjectFunctionsCommunicator"/>.
/// </para>
/// </summary>
public class RoomCodeManager : MonoBehaviour
{
    /// <summary>
    /// The communicator responsible for calling functions.
    /// </summary>
    private IFunctionsCommunicator functions;

    /// <summary>
    /// Only assigns the default communicator when none was injected, so a communicator injected
    /// before Awake runs is kept.
    /// </summary>
    private void Awake()
    {
        if (functions == null && Application.isPlaying)
        {
            functions = FirebaseFunctionsCommunicator.CreateDefault();
        }
    }

    /// <summary>
    /// Allows injecting a communicator (e.g. for test mocking).
    /// </summary>
    public void InjectFunctionsCommunicator(IFunctionsCommunicator communicator)
    {
        functions = communicator;
    }

    [Serializable]
    private class DeleteRoomResult
    {
        public bool success;
    }

    [Serializable]
    public class RoomCodeResult
    {
        [JsonProperty("roomCode")]
        public string RoomCode;
        [JsonProperty("errorCode")]
        public string ErrorCode;

        /// <summary>
        /// Localization key for the player-facing message for a backend error, or null when there
        /// is no message to show (success, or an unknown error code).
        /// </summary>
        public string PlayerMessageKey => ErrorCode switch
        {
            "maintenance" => "versionCheck.serverDown",
            "updateRequired" => "update.requiredMessage",
            _ => null
        };
    }

    /// <summary>
    /// Requests a room code from the backend.
    /// Throws on any backend failure (user must be signed in).
    /// </summary>
    /// <param name="turnCount">Number of turns the game will have.</param>
    public async Task<RoomCodeResult> GenerateRandomCode(int turnCount, string modelId)
    {
        if (!FirebaseRestAuth.Default.IsSignedIn)
        {
            throw new InvalidOperationException(Syretec.Localization.T("gameStart.notSignedIn"));
        }

        if (turnCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(turnCount), "turnCount must be positive");
        }

        // The version is sent as a float so the backend can compare it; a failure here throws
        // before any call is made.
        float app_ver = VersionChecker.ParseVersionToFloat(Application.version);
        Debug.Log("Generating room code for version " + app_ver);

        try
        {
            var payload = new Dictionary<string, object>
            {
                { "modelId", string.IsNullOrWhiteSpace(modelId) ? null : modelId },
                { "turnCount", turnCount },
                { "appVersion", app_ver }
            };

            var response = await functions.CallFunction<RoomCodeResult>("GenerateRoomCode", payload);
            // A null response is treated as a failure and rethrown like any other exception.
            if (response == null)
            {
                throw new Exception("GenerateRoomCode response malformed.");
            }

            return response;
        }
        catch (Exception e)
        {
            Debug.LogError("GenerateRoomCode exception: " + e.Message);
            // Rethrows after logging, so callers must handle every backend failure themselves.
            throw;
        }
    }

    /// <summary>
    /// Deletes a room by its room code (host initiated).
    /// The host must be signed in.
    /// </summary>
    public async Task<bool> DeleteRoom(string roomCode)
    {
        if (!FirebaseRestAuth.Default.IsSignedIn)
        {
            throw new InvalidOperationException("Not signed in; cannot delete the room.");
        }

        if (string.IsNullOrWhiteSpace(roomCode))
        {
            throw new ArgumentException("roomCode required", nameof(roomCode));
        }

        // Unlike room code generation, delete failures are logged and reported as false instead of
        // thrown.
        try
        {
            var payload = new Dictionary<string, object> { { "roomCode", roomCode } };
            var result = await functions.CallFunction<DeleteRoomResult>("DeleteRoom", payload);
            // A missing result or a false success flag both read as a failed delete.
            return result != null && result.success;
        }
        catch (Exception e)
        {
            Debug.LogError("DeleteRoom exception: " + e.Message);
            return false;
        }
    }
}
