using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Which build of the game is running, and which tools it carries.
    ///
    /// A real demo build passes -define:RENRAVO_DEMO, so the compiler marks it as the demo;
    /// an editor-side demo mode is the other source the flavor resolution accepts.
    /// </summary>
    public static class BuildFlavors
    {
        public const string DemoDefine = "RENRAVO_DEMO";
        public const string DiagnosticsDefine = "RENRAVO_DIAGNOSTICS";

        /// <summary>The one key both flavor readers consult in the editor.</summary>
        public const string EditorDemoModePrefsKey = "Syretec.BuildFlavors.SteamDemoMode";

        static BuildFlavor? current;

        /// <summary>Was a demo define passed to the compiler (real builds).</summary>
        public static bool IsCompiledDemo
        {
            get
            {
#if RENRAVO_DEMO
                return true;
#else
                return false;
#endif
            }
        }

        /// <summary>
        /// Was the diagnostics define passed to the compiler.
        /// </summary>
        public static bool IsCompiledWithDiagnostics
        {
#if RENRAVO_DIAGNOSTICS
            get { return true; }
#else
            get { return false; }
#endif
        }

        /// <summary>Which flavor this run resolves to; detected once and then kept.</summary>
        public static BuildFlavor Current
        {
            get
            {
                if (current == null)
                {
                    current = Detect();
                }

                return current.Value;
            }
        }

        /// <summary>
        /// Is the playable surface limited to the demo.
        /// </summary>
        public static bool IsDemo
        {
            get { return LocalExperimentSettings.GetDemoMode(Current == BuildFlavor.SteamDemo); }
        }

        /// <summary>Are the diagnostics tools available in this build.</summary>
        public static bool HasDiagnostics
        {
            get
            {
#if RENRAVO_DIAGNOSTICS
                return true;
#elif UNITY_EDITOR
                return true;
#elif DEVELOPMENT_BUILD
                return true;
#else
                return false;
#endif
            }
        }

        /// <summary>Overrides the detected flavor (null detects again) — for tests.</summary>
        public static void SetForTests(BuildFlavor? flavor)
        {
            current = flavor;
        }

        /// <summary>
        /// Either source marks the demo — exposed so the selection logic is testable
        /// without reloading script assemblies.
        /// </summary>
        public static BuildFlavor Resolve(bool compiledDemo, bool editorDemoMode)
        {
            return compiledDemo || editorDemoMode ? BuildFlavor.SteamDemo : BuildFlavor.Full;
        }

        static BuildFlavor Detect()
        {
            return Resolve(IsCompiledDemo, ReadEditorDemoMode());
        }

        static bool ReadEditorDemoMode()
        {
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            current = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LogAtBoot()
        {
            string how = IsCompiledDemo ? DemoDefine : IsDemo ? "editor toggle" : "default";
            string diag = IsCompiledWithDiagnostics ? DiagnosticsDefine : HasDiagnostics ? "editor/development" : "off";
            Debug.Log($"[BuildFlavors] {Current} ({how}); diagnostics {diag}");
        }
    }
}
