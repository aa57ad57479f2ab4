using System.Collections;
using Syretec;
using UnityEngine;

/// <summary>
/// Test harness for AnswerSlot.SetAnswer() method.
/// Allows testing the slot with hardcoded data in Play Mode.
/// </summary>
public class AnswerTest : MonoBehaviour
{
    [Header("Target")]
    [SerializeField] private AnswerSlot target;

    [Header("Test Data")]
    [SerializeField] private string testPlayerId = "test-player";
    [SerializeField] private string testPlayerName = "Tester";
    [TextArea]
    [SerializeField] private string testContent = "This is a test answer";
    [Range(1, 20)]
    [SerializeField] private int testDiceRoll = 15;
    [SerializeField] private int testVotes = 3;
    [SerializeField] private string testDrawingUrl = "https://drawings.example/test/drawing-1.svg";

    [Header("Display Flags")]
    [SerializeField] private bool showPlayerName = true;
    [SerializeField] private bool showVotes = true;

    [Header("Drawing Test")]
    [SerializeField] private bool testWithDrawing = false;

    [Header("Run Options")]
    [SerializeField] private bool runOnStart = false;

    void Awake()
    {
        // Inspector assignment wins; only an unset target falls back to an AnswerSlot on this same
        // GameObject.
        if (target == null)
        {
            target = GetComponent<AnswerSlot>();
        }
    }

    void OnEnable()
    {
        // Runs on every enable, not only the first, so toggling the component re-applies the test
        // answer.
        if (runOnStart)
        {
            if (testWithDrawing)
            {
                TestSetAnswerWithDrawing();
            }
            else
            {
                TestSetAnswer();
            }
        }
    }

    /// <summary>
    /// Test SetAnswer with hardcoded or configured data.
    /// </summary>
    [ContextMenu("Test SetAnswer")]
    public void TestSetAnswer()
    {
        if (target == null)
        {
            Debug.LogError("AnswerTest: Target AnswerSlot is not assigned");
            return;
        }

        // Create a test Answer object
        var testAnswer = new Answer(testPlayerId, testContent)
        {
            PlayerName = testPlayerName,
            DiceRoll = testDiceRoll,
            Votes = testVotes
        };

        // Apply to slot
        target.SetAnswer(
            testAnswer,
            showPlayerName,
            showVotes
        );
    }

    /// <summary>
    /// Test SetAnswer with drawing loading.
    /// This preloads the drawing and displays it on the slot.
    /// </summary>
    [ContextMenu("Test SetAnswer With Drawing")]
    public void TestSetAnswerWithDrawing()
    {
        if (target == null)
        {
            Debug.LogError("[AnswerTest] Target AnswerSlot is not assigned");
            return;
        }

        // An empty or whitespace URL would never match a load or fail event, so the wait below
        // would run to its full timeout.
        if (string.IsNullOrWhiteSpace(testDrawingUrl))
        {
            Debug.LogError("[AnswerTest] Drawing URL is not set");
            return;
        }

        // StartCoroutine needs Play Mode; from the context menu in Edit Mode the drawing load
        // could never be awaited.
        if (!Application.isPlaying)
        {
            Debug.LogError("[AnswerTest] Drawing test requires Play Mode (needs coroutines for network calls)");
            return;
        }

        StartCoroutine(TestSetAnswerWithDrawingCoroutine());
    }

    /// <summary>
    /// Coroutine that preloads a drawing and then sets it on the AnswerSlot.
    /// </summary>
    private IEnumerator TestSetAnswerWithDrawingCoroutine()
    {
        var drawingCommunicator = target != null ? target.DrawingCommunicator : null;
        if (drawingCommunicator == null)
        {
            Debug.LogError("[AnswerTest] No drawing communicator available on target AnswerSlot.");
            yield break;
        }

        // Create a test Answer with drawing
        var testAnswer = new Answer(testPlayerId, testContent)
        {
            PlayerName = testPlayerName,
            DiceRoll = testDiceRoll,
            Votes = testVotes,
            ContainsDrawing = true,
            DrawingUrl = testDrawingUrl
        };

        Debug.Log($"[AnswerTest] Preloading drawing from: {testDrawingUrl}");

        // Track drawing load completion
        bool loaded = false;
        // Set by the event handlers below; the wait loop ends on whichever flag flips first.
        bool failed = false;

        void onLoaded(string url, Sprite sprite)
        {
            // The communicator raises these events for every drawing it handles, so only the
            // configured URL counts.
            if (url == testDrawingUrl)
            {
                loaded = true;
                Debug.Log($"[AnswerTest] Drawing loaded successfully!");
            }
        }

        void onFailed(string url)
        {
            if (url == testDrawingUrl)
            {
                failed = true;
                Debug.LogError($"[AnswerTest] Drawing failed to load from: {url}");
            }
        }

        // Subscribed before the preload starts so a load that completes within the preload call is
        // not missed.
        drawingCommunicator.OnDrawingLoaded += onLoaded;
        drawingCommunicator.OnDrawingFailed += onFailed;

        // Start preload
        yield return drawingCommunicator.PreloadDrawings(new System.Collections.Generic.List<Answer> { testAnswer });

        // Wait for load to actually complete
        float timeout = 20f;
        // Uses scaled Time.deltaTime, so with Time.timeScale at 0 the timeout never advances and
        // only a load or fail result ends the wait.
        float elapsed = 0f;
        while (!loaded && !failed && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Cleanup event subscriptions
        drawingCommunicator.OnDrawingLoaded -= onLoaded;
        // Unsubscribed on every path, including timeout, so repeated runs do not stack handlers on
        // the shared communicator.
        drawingCommunicator.OnDrawingFailed -= onFailed;

        // Failure is checked before loaded; if both flags were set the test reports failure.
        if (failed)
        {
            Debug.LogError("[AnswerTest] Drawing preload failed - check URL and network connection");
            yield break;
        }

        if (!loaded)
        {
            Debug.LogError("[AnswerTest] Drawing preload timed out");
            yield break;
        }

        // Now set the answer on the slot with drawing
        Debug.Log($"[AnswerTest] Setting answer with drawing...");

        // Apply to slot - this should display the drawing
        target.SetAnswer(
            testAnswer,
            showPlayerName,
            showVotes
        );

        Debug.Log($"[AnswerTest] Drawing test complete! Inspect the AnswerSlot visually.");
    }

    /// <summary>
    /// Clear AnswerSlot visuals.
    /// </summary>
    [ContextMenu("Clear AnswerSlot")]
    public void ClearSlot()
    {
        if (target == null)
        {
            return;
        }

        target.Clear();
    }

    /// <summary>
    /// Clear the AnswerSlot's drawing cache (for testing cache behavior).
    /// </summary>
    [ContextMenu("Clear Drawing Cache")]
    public void ClearDrawingCache()
    {
        // Null-conditional covers both a missing target and a target without a communicator; in
        // either case nothing is logged.
        if (target?.DrawingCommunicator != null)
        {
            target.DrawingCommunicator.ClearCache();
            Debug.Log("[AnswerTest] Drawing cache cleared");
        }
    }
}
