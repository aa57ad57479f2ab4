/*
 * Enums and interfaces for placing and typing reading-prompt text in speech bubbles or on a page.
 * IPromptBubbles and IPromptPage address text by an int line index and both offer IsTyping and
 * Finish per line, while IPromptStageSource and ITextMeasurer supply speaker positions, areas to
 * keep clear and text measurements.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    public enum BubbleEdge
    {
        Top,
        Bottom,
        Left,
        Right,
    }

    public enum BubbleFallbackReason
    {
        None,
        NoRoomUnderFinalPage,
    }

    /// <summary>
    /// The same names as GridSpeechStep's first three members, with the same values 0 to 2.
    /// </summary>
    public enum BubbleFollowStep
    {
        Stay,
        Shift,
        Replace,
    }

    public enum BubbleSlot
    {
        Toward,
        Away,
        Above,
        /// <summary>
        /// Under and Below are separate members, with values 3 and 4.
        /// </summary>
        Under,
        Below,
    }

    public enum BubbleStyle
    {
        Beside,
        OverHead,
        FirstPerson,
    }

    public interface IPromptBubbles
    {
        void Prepare(PromptMessagePlan message);
        /// <summary>
        /// clip is a nullable float, so passing null gives no clip value at all.
        /// </summary>
        void Pop(int line, BubblePlacement bubble, PromptPlannedLine planned, float? clip);
        bool IsTyping(int line);
        int Shown(int line);
        void Finish(int line);
        void Fly(int line, BubbleFlightFrame frame);
        void Follow(int line, Vector2 shift);
        void Release(int line);
        void ReleaseAll();
    }

    public interface IPromptPage
    {
        void OpenSlot(int line);
        void ShowCapsule(int line, bool speaking);
        void Type(int line, float? clip, int shown);
        bool IsTyping(int line);
        void Finish(int line);
        void Land(int line);
        void CompleteAll();
    }

    public interface IPromptStageSource
    {
        bool IsOnStage(string speakerId);
        /// <summary>
        /// Try pattern: head is always assigned, but its value is meant for use only after a true
        /// return.
        /// </summary>
        bool TryHead(string speakerId, out Vector2 head);
        IReadOnlyList<Rect> KeepClear();
        PromptStage Read();
    }

    public interface ITextMeasurer
    {
        /// <summary>
        /// Advance and Ink both take the text, a size and a face, so a measurement depends on all
        /// three.
        /// </summary>
        float Advance(string text, float size, PromptFace face);
        PromptInk Ink(string text, float size, PromptFace face);
        bool UsesFallback(string text, PromptFace face);
    }

    public enum NarratorCue
    {
        None,
        Rise,
        Sink,
    }

    public enum PromptFace
    {
        Body,
        LeadIn,
        Ribbon,
    }

    public enum PromptHeightPolicy
    {
        Story,
        Compact,
    }

    public enum PromptLineRole
    {
        Narration,
        OnStage,
        OffStage,
        Fallback,
    }

    public enum PromptPageMode
    {
        Always,
        WhenNeeded,
    }

    public enum PromptPageReason
    {
        Comfort,
        Grown,
        Stepped,
        PastCeiling,
        Overfull,
    }

    public enum PromptSide
    {
        Left,
        Right,
    }

    public enum SpeakerColour
    {
        Red,
        Rust,
        Olive,
        Leaf,
        Teal,
        Berry,
    }
}
