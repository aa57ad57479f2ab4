/*
 * Holds the JSON shapes of the native App Attest helper's answers, the persisted attestation
 * state, and a PlayerPrefs store for that state. The store keeps each of the three fields under
 * its own key. Empty and null are treated as the same value: Save writes null as an empty string,
 * and Load reads an empty string back as null.
 */
using System;
using UnityEngine;

namespace MelsaVik.AppAttest
{
    /// <summary>
    /// Answer of the native App Attest helper.
    /// </summary>
    [Serializable]
    public class AppAttestKeyPayload
    {
        public bool ok;
        public string keyId;
        public string error;
        public string code;
        public string detail;
    }

    [Serializable]
    public class AppAttestBlobPayload
    {
        public bool ok;
        public string data;   // base64, set for attestation statements and assertions
        public string error;
        public string code;
        public string detail;
    }

    /// <summary>
    /// Persisted App Attest continuity. <see cref="InstallId"/> is kept even when
    /// <see cref="KeyId"/> is empty.
    /// </summary>
    public sealed class AppAttestState
    {
        public string InstallId;
        public string KeyId;
        public string Artifact;

        /// <summary>
        /// An install id alone does not count. Both a key id and an artifact must be present before
        /// the key is treated as attested.
        /// </summary>
        public bool HasAttestedKey => !string.IsNullOrEmpty(KeyId) && !string.IsNullOrEmpty(Artifact);
    }

    public sealed class PlayerPrefsAppAttestStateStore : IAppAttestStateStore
    {
        public const string InstallIdKey = "APPATTEST_INSTALL_ID";
        public const string KeyIdKey = "APPATTEST_KEY_ID";
        public const string ArtifactKey = "APPATTEST_ARTIFACT";

        public AppAttestState Load()
        {
            // A field that was never saved, or was saved as null or empty, loads as null, so a
            // fresh install gives a state with all three fields null.
            return new AppAttestState
            {
                InstallId = NullIfEmpty(PlayerPrefs.GetString(InstallIdKey, string.Empty)),
                KeyId = NullIfEmpty(PlayerPrefs.GetString(KeyIdKey, string.Empty)),
                Artifact = NullIfEmpty(PlayerPrefs.GetString(ArtifactKey, string.Empty)),
            };
        }

        public void Save(AppAttestState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }
            // A round trip turns an empty string into null, so code that compares loaded values
            // should test with IsNullOrEmpty.
            PlayerPrefs.SetString(InstallIdKey, state.InstallId ?? string.Empty);
            PlayerPrefs.SetString(KeyIdKey, state.KeyId ?? string.Empty);
            PlayerPrefs.SetString(ArtifactKey, state.Artifact ?? string.Empty);
            // Flushes the three values to storage together so they are written as one set.
            PlayerPrefs.Save();
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
