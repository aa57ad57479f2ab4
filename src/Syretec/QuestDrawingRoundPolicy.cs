/*
 * A drawing round runs only when drawing is enabled and the message asks players to draw; with
 * drawing off, such messages are skipped only when another message follows.
 */
namespace Syretec {
    public static class QuestDrawingRoundPolicy {
        public static bool SkipsMessage(AIChatMessage message, bool drawingEnabled) {
            return !drawingEnabled && message != null && message.PlayersDraw && message.HasNextMessage;
        }

        public static bool RunsDrawingRound(AIChatMessage message, bool drawingEnabled) {
            return drawingEnabled && message != null && message.PlayersDraw;
        }
    }
}
