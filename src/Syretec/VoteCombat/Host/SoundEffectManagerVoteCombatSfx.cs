using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>The production <see cref="IVoteCombatSfx"/> forwarding into the shared <see cref="SoundEffectManager"/>.</summary>
    public sealed class SoundEffectManagerVoteCombatSfx : IVoteCombatSfx
    {
        /// <summary>Play one effect; a no-op without a key or a manager.</summary>
        public void Play(string soundEffectKey, float volume = 1f, float pitch = 1f)
        {
            if (string.IsNullOrEmpty(soundEffectKey)) return;
            SoundEffectManager manager = SoundEffectManager.Instance;
            if (manager == null) return;
            // Only the newest source per key is kept; an earlier voice of the same key can no
            // longer be stopped through Stop.
            AudioSource source = manager.PlaySound(soundEffectKey, volume, pitch);
            if (source != null) startedSounds[soundEffectKey] = source;
        }

        /// <summary>Stop the key's last-started voice; no-op for an unknown key.</summary>
        public void Stop(string soundEffectKey)
        {
            if (string.IsNullOrEmpty(soundEffectKey)) return;
            if (!startedSounds.TryGetValue(soundEffectKey, out AudioSource source)) return;
            // The entry is removed before the source check, so a source already destroyed by Unity
            // just clears the key.
            startedSounds.Remove(soundEffectKey);
            if (source == null) return;
            source.Stop();
            // The whole object is destroyed, not just stopped, because each play returns its own
            // source.
            Object.Destroy(source.gameObject);
        }

        private readonly Dictionary<string, AudioSource> startedSounds
            = new Dictionary<string, AudioSource>();
    }
}
