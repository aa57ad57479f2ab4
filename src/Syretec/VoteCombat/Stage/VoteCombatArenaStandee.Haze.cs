using UnityEngine;

namespace Syretec.VoteCombat.Stage {
  public static partial class VoteCombatArenaStandee {
    /// <summary>
    /// The glow a dimmed print carries: the haze colour at the haze amount. With the print's
    /// base darkened to <see cref="HazedPrint"/> (1 - amount), base plus glow blends each print
    /// toward <see cref="HazeColor"/> by <see cref="HazeAmount"/>.
    /// </summary>
    public static Color HazeGlow =>
      new Color(HazeColor.r * HazeAmount, HazeColor.g * HazeAmount, HazeColor.b * HazeAmount, 1f);
  }
}
