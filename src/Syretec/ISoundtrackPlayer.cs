namespace Syretec
{
    /// <summary>
    /// The soundtrack's one playback path: every non-song track starts here, so a track id can
    /// never desync from the clip actually audible.
    /// </summary>
    public interface ISoundtrackPlayer
    {
        /// <summary>
        /// Null when no track is playing.
        /// </summary>
        TrackMapping.TrackId? CurrentTrack { get; }
        bool AmbientSuspended { get; }

        void Play(TrackMapping.TrackId track, bool loop);
        /// <summary>
        /// Changes looping on the track that is playing now.
        /// </summary>
        void SetLoop(bool loop);

        /// <summary>
        /// A place's looped background. Null for a place with no ambience.
        /// </summary>
        void SetAmbient(TrackMapping.TrackId? track, bool loop);
        /// <summary>
        /// Raised for tracks started by Play, which keeps these events matched to what is audible.
        /// </summary>
        event System.Action<TrackMapping.TrackId> TrackStarted;
        event System.Action<TrackMapping.TrackId> TrackFinished;
    }
}
