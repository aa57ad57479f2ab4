using System;
using Syretec;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Drives the lobby backdrop for quest creation: as the preview document changes it
/// switches to that document's opening scene's environment, casts its characters and
/// shows its text, and tears the preview down when the preview ends.
/// </summary>
public sealed class QuestCreationPreviewPresenter : IDisposable
{
  private readonly GameManager gameManager;
  private readonly GameUIManager uiManager;
  private readonly QuestEditorHostBridge bridge;
  private bool showing;
  private string restoreEnvironmentId;

  // Preview re-entrancy: a document change arriving while an environment transition
  // is running is queued, and only the latest request is applied afterwards.
  private bool applying;
  private bool pendingApply;
  private QuestData latestQuest;
  private string latestSceneId;

  public QuestCreationPreviewPresenter(GameManager gameManager, GameUIManager uiManager, QuestEditorHostBridge bridge)
  {
    this.gameManager = gameManager;
    this.uiManager = uiManager;
    this.bridge = bridge;
    bridge.PreviewDocumentChanged += OnPreviewDocumentChanged;
    bridge.PreviewEnded += TearDown;
  }

  public void Dispose()
  {
    bridge.PreviewDocumentChanged -= OnPreviewDocumentChanged;
    bridge.PreviewEnded -= TearDown;
    TearDown();
  }

  private void OnPreviewDocumentChanged(QuestData quest, string sceneId)
  {
    if (quest == null || uiManager == null || uiManager.backgroundManager == null)
      return;

    // Changes are ignored while the current state doesn't use the lobby backdrop.
    if (gameManager == null || !LobbyMenuPresenter.StateUsesLobbyMenu(gameManager.currentState))
      return;

    latestQuest = quest;
    latestSceneId = sceneId;
    // While a transition runs, only the newest document and scene are kept; the earlier ones are
    // overwritten, never queued.
    if (applying)
    {
      pendingApply = true;
      return;
    }
    ApplyLatest();
  }

  /// <summary>Applies the latest requested preview snapshot.</summary>
  private void ApplyLatest()
  {
    applying = true;
    pendingApply = false;
    var quest = latestQuest;
    var scene = ResolveScene(quest, latestSceneId);

    if (!showing)
    {
      showing = true;
      // Captured only on the first preview, so environments switched by the preview are never
      // taken as the one to restore.
      restoreEnvironmentId = uiManager.backgroundManager.GetCurrentEnvironmentId();
      uiManager.LobbyMenuPresenter?.Menu?.HideMenu(0.25f, 0f, false);
    }

    // An empty or missing scene environment falls back to "Tavern"; the same default is used when
    // restoring.
    var environmentId = string.IsNullOrEmpty(scene?.EnvironmentId) ? "Tavern" : scene.EnvironmentId;
    uiManager.backgroundManager.TransitionToEnvironment(
      new EnvironmentTransitionSpec { EnvironmentId = environmentId },
      () =>
    {
      // The preview may have ended during the transition; casting now would put characters back on
      // the restored lobby.
      if (!showing)
      {
        applying = false;
        return;
      }

      ApplyCastAndText(quest, scene);
      applying = false;
      // Runs the latest request queued during the transition, which starts another transition with
      // the same guard.
      if (pendingApply)
        ApplyLatest();
    });
  }

  /// <summary>Casts the quest's and scene's characters and shows the opening scene's text.</summary>
  private void ApplyCastAndText(QuestData quest, QuestScene scene)
  {
    var characters = QuestCastBuilder.MergeQuestAndSceneCharacters(quest, scene);
    uiManager.backgroundManager.SetupQuestCharacters(characters);
    var castIds = new System.Collections.Generic.List<string>();
    if (characters != null)
      foreach (var character in characters)
        if (!string.IsNullOrEmpty(character?.Id))
          castIds.Add(character.Id);
    uiManager.backgroundManager.ApplyVisibleCharacters(castIds);

    // The first non-blank source wins, from narrative down to quest title.
    var text = FirstNonEmpty(
      scene?.GetFirstNarrative(),
      scene?.Description,
      scene?.DisplayName,
      quest.Title);
    if (string.IsNullOrWhiteSpace(text))
    {
      uiManager.HidePrompt();
      return;
    }

    uiManager.ShowPrompt(
      text,
      policy: ReadingPrompt.PromptHeightPolicy.Compact);
  }

  /// <summary>Restores the environment and hands the backdrop back to the lobby menu.</summary>
  public void TearDown()
  {
    // Cleared even when nothing is showing, so a queued request cannot reapply after teardown.
    pendingApply = false;
    latestQuest = null;
    if (!showing)
      return;
    showing = false;
    uiManager?.HidePrompt();
    if (uiManager?.backgroundManager != null)
    {
      uiManager.backgroundManager.ClearOrDisableAllCharacters();
      uiManager.backgroundManager.TransitionToEnvironment(
        string.IsNullOrEmpty(restoreEnvironmentId) ? "Tavern" : restoreEnvironmentId);
    }
    // The lobby is shown again only when the current state still uses it, so ending a preview
    // after leaving the lobby does not bring the menu back.
    if (gameManager != null && LobbyMenuPresenter.StateUsesLobbyMenu(gameManager.currentState))
      uiManager?.LobbyMenuPresenter?.ShowLobby();
  }

  private static QuestScene ResolveScene(QuestData quest, string sceneId)
  {
    // Falls back from the requested scene to the first scene id, then to any non-null scene, and
    // gives null only when none exists.
    if (quest?.Scenes == null || quest.Scenes.Count == 0)
      return null;
    if (!string.IsNullOrEmpty(sceneId) && quest.Scenes.TryGetValue(sceneId, out var scene) && scene != null)
      return scene;
    if (!string.IsNullOrEmpty(quest.FirstSceneId)
      && quest.Scenes.TryGetValue(quest.FirstSceneId, out var first)
      && first != null)
      return first;
    foreach (var candidate in quest.Scenes.Values)
      if (candidate != null)
        return candidate;
    return null;
  }

  private static string FirstNonEmpty(params string[] values)
  {
    foreach (var value in values)
      if (!string.IsNullOrWhiteSpace(value))
        return value;
    return null;
  }
}
