/*
 * Shared base for scene tests. Each instance gets its own temporary data folder and redirects the
 * console into Log. Start builds the demo scene and a command runner, Restart rebuilds it on the
 * same data, and teardown resets the static framework state that would otherwise carry into the
 * next scene. The collection turns off parallel runs because that static state and Console are
 * shared process-wide.
 */
using System;
using System.IO;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Example;
using CALRERA.WindowFramework.Telemetry;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    [CollectionDefinition("Scene", DisableParallelization = true)]
    public class SceneCollection { }

    /// <summary>
    /// Builds the example's scene in a data folder of its own, drives it with the example's
    /// commands, and tears down the static state the framework keeps between scenes.
    /// </summary>
    [Collection("Scene")]
    public abstract class SceneTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's saved preferences and theme folders apart.
        /// </summary>
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "wfw-tests", Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        protected DemoScene Scene;
        protected CommandRunner Input;

        protected SceneTest()
        {
            // Set before any scene is built, so saved data goes to this test's folder.
            Application.persistentDataPath = DataPath;
            Console.SetOut(Log);
        }

        protected DemoScene Start(bool telemetry = false, bool playerThemes = true)
        {
            Scene = DemoScene.Build(telemetry, playerThemes);
            Input = new CommandRunner(Scene, Log);
            // The first wait lets the scene's windows open and lay out before a test queries them.
            Input.Wait(0.2f);
            return Scene;
        }

        /// <summary>Quits (PlayerPrefs are saved, as Unity does) and starts again on the same data.</summary>
        protected DemoScene Restart(bool telemetry = false, bool playerThemes = true)
        {
            PlayerPrefs.Save();
            // Teardown resets static state but keeps DataPath, so the restarted scene reads what
            // the first one saved.
            TearDown();
            return Start(telemetry, playerThemes);
        }

        protected void Run(params string[] commands)
        {
            foreach (var command in commands) Input.Execute(command);
        }

        protected VisualElement Find(string selector) => Input.Find(selector);

        protected T Window<T>() where T : WindowFrame => Scene.Root.Q<T>();

        /// <summary>
        /// Resets the shared loop, input, graph runner, telemetry, tooltip and screen size so each
        /// scene starts from 1920x1080 with telemetry off.
        /// </summary>
        private static void TearDown()
        {
            StandInPlayerLoop.Reset();
            StandInInput.Reset();
            StandInGraphRunner.Reset();
            WindowFrameTelemetry.Enabled = false;
            WindowFrameTelemetry.ActiveChannels = TelemetryChannel.All;
            WindowFrameController.WindowFrameTooltip = null;
            Screen.width = 1920;
            Screen.height = 1080;
        }

        public void Dispose()
        {
            TearDown();
            Console.SetOut(_console);
            // IO errors on deletion are ignored, so cleanup never fails the test.
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
