using DG.Tweening;
using Syretec;
using Syretec.HostUi;
using UnityEngine;

/// <summary>
/// The host board's start countdown: a "Starting!" header above the board's
/// timer slot, punched on every tick.
/// </summary>
public class GameStartCountdownPanel : MenuPanelController
{
    [Tooltip("Where the hourglass stands while the countdown runs.")]
    [SerializeField] private RectTransform timerSlot;
    [Tooltip("The \"Starting!\" header: it punches on every tick.")]
    [SerializeField] private RectTransform header;

    private Tween punch;

    /// <summary>Where the hourglass stands.</summary>
    public RectTransform TimerSlot => timerSlot;

    /// <summary>One displayed second: plays the beat sound and punches the header.</summary>
    public void Tick(int secondsLeft)
    {
        // Zero and negative seconds get no sound or punch.
        if (secondsLeft <= 0)
        {
            return;
        }

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Percussion_Clap_3.ToSoundEffectKey());

        if (header == null || !HostUiMotion.Enabled)
        {
            return;
        }

        // The previous punch is completed first, so its scale is restored before the next one
        // starts from it.
        punch.Kill(complete: true);
        punch = header.DOPunchScale(new Vector3(0.12f, 0.12f, 0f), 0.24f)
            .SetUpdate(true);
    }

    private void OnDestroy() => punch.Kill();
}
