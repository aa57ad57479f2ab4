using System.Collections.Generic;

namespace Syretec
{
  /// <summary>
  /// Joins playtest quest config with <see cref="LocalExperimentSettings.questIds"/> selection.
  /// Testing fork scope: primary pack only, skip board when one quest is chosen.
  /// </summary>
  public static class SteamDemoQuestStart
  {
    /// <summary>
    /// The guided paired follow-ups setting overrides everything and turns demo quests off even in
    /// a demo build.
    /// </summary>
    public static bool OffersDemoQuests(bool isDemo, string selectedPackId)
    {
      if (LocalExperimentSettings.Get_enableGuidedPairedFollowUps())
        return false;
      return isDemo && !GameManager.IsExpansionGamePack(selectedPackId);
    }

    /// <summary>
    /// With exactly one quest the board is skipped; zero quests does not skip it.
    /// </summary>
    public static bool SkipsQuestBoard(int offeredQuestCount) => offeredQuestCount == 1;

    public static List<QuestData> ResolveQuests(
      IReadOnlyDictionary<string, QuestData> quests)
    {
      var result = new List<QuestData>();
      if (quests == null)
        return result;

      // Unknown ids, null entries and disabled quests are dropped, so the result can be shorter
      // than the id list or empty.
      foreach (var id in LocalExperimentSettings.GetQuestIds(SteamDemoContent.QuestIds))
      {
        if (quests.TryGetValue(id, out var quest) &&
            quest != null &&
            quest.Enabled)
          result.Add(quest);
      }
      return result;
    }
  }
}
