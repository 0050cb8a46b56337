#define WFW_TELEMETRY_ENABLED
using System.Runtime.CompilerServices;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

namespace CALRERA.WindowFramework.Telemetry
{
    /// <summary>
    /// Comprehensive performance and structural diagnostics instrumentation layer for the Window Frame Framework.
    /// Designed to capture, parse, and analyze exact sequences, timings, and geometries of framework actions.
    /// </summary>
    public static class WindowFrameTelemetry
    {
        // Static per-run identifier. Generated once per player/editor-play session and
        // included on every telemetry line so a single run can be isolated from the
        // accumulated Editor.log without timestamp archaeology.
        private static string _runId;
        private static bool   _runIsPlaying;

        private static void AppendTraceIdentity(StringBuilder sb, VisualElement scope = null)
        {
            // Editor play sessions do not reload the domain, so the playmode state is
            // part of the run identity rather than only a one-time generation point.
            if (_runId == null || _runIsPlaying != Application.isPlaying)
            {
                _runIsPlaying = Application.isPlaying;
                _runId        = Guid.NewGuid().ToString("N");
            }

            AppendField(sb, "run", _runId);
            sb.Append(',');
            if (scope == null)
                return;

            AppendField(sb, "scopeType", scope.GetType().Name);
            sb.Append(',');
            // Element hash is stable per element instance and lets log consumers
            // separate cloned/virtualized controls whose names are otherwise identical.
            AppendField(sb, "scopeId", scope.GetHashCode().ToString("X8", CultureInfo.InvariantCulture));
            sb.Append(',');
            if (scope.panel != null)
            {
                AppendField(sb, "panelId", scope.panel.GetHashCode().ToString("X8", CultureInfo.InvariantCulture));
                sb.Append(',');
            }
        }

        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogStyleSheet(
            string eventName,
            VisualElement scope,
            StyleSheet sheet,
            string outcome,
            int count = -1)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0)
                return;

            var sb = new StringBuilder(384);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendTraceIdentity(sb, scope);
            AppendField(sb, "channel", TelemetryChannel.WindowGeometry.ToString());
            sb.Append(',');
            AppendField(sb, "outcome", outcome);
            sb.Append(',');
            AppendField(sb, "sheet", sheet == null ? "none" : sheet.name);
            sb.Append(',');
            // contentHash identifies compiled/rehydrated content without exposing IDs.
            sb.Append("\"sheetHash\":").Append(sheet == null ? 0 : sheet.contentHash);
            sb.Append(",\"realtimeMs\":")
              .Append((Time.realtimeSinceStartupAsDouble * 1000.0).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(",\"frame\":").Append(Time.frameCount);
            if (count >= 0)
                sb.Append(",\"count\":").Append(count);
            sb.Append('}');
            Debug.Log(sb.ToString());
        }

        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogPersistence(
            string eventName,
            string themeId,
            string outcome,
            int records,
            bool windowRecord = false,
            VisualElement root = null)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0)
                return;

            var identity = "none";
            if (!string.IsNullOrEmpty(themeId))
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(themeId));
                    identity = BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
                }
            }

            var sb = new StringBuilder(320);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendTraceIdentity(sb, root);
            AppendField(sb, "channel", TelemetryChannel.WindowGeometry.ToString());
            sb.Append(',');
            AppendField(sb, "outcome", outcome);
            sb.Append(',');
            AppendField(sb, windowRecord ? "record" : "selection", identity);
            sb.Append(',');
            sb.Append("\"records\":").Append(records);
            sb.Append(",\"realtimeMs\":")
              .Append((Time.realtimeSinceStartupAsDouble * 1000.0).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(",\"frame\":").Append(Time.frameCount);
            sb.Append('}');
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Installs a lifetime-bound interaction observer. Dispose the returned object when
        /// the enclosing controller tree is discarded. Observation is capture-phase and never
        /// consumes events; every operation also no-ops while telemetry is disabled.
        /// </summary>
        public static IDisposable ObserveInteractions(VisualElement root)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            return new InteractionObserver(root);
        }

        /// <summary>
        /// Opens an operation-timing scope that logs <c>_BEGIN</c> on construction and
        /// <c>_END</c> on Dispose, with total elapsed realtime milliseconds. Use with
        /// <c>using (WindowFrameTelemetry.Measure(...)) { ... }</c> to time any code block.
        /// If the relevant channel is disabled, this returns a zero-cost no-op struct.
        /// </summary>
        public static OperationScope Measure(string operation, TelemetryChannel channel, string target)
        {
            if (!Enabled || (ActiveChannels & channel) == 0)
                return default;
            return new OperationScope(operation, channel, target);
        }

        /// <summary>
        /// Emits a single operation-timing event. Provide startedAt from
        /// <c>Time.realtimeSinceStartupAsDouble</c> to also report elapsed ms;
        /// provide count to report a collection cardinality.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogOperation(
            string eventName,
            TelemetryChannel channel,
            string target,
            string outcome = "Completed",
            double startedAt = -1,
            int count = -1)
        {
            if (!Enabled || (ActiveChannels & channel) == 0)
                return;

            var now = Time.realtimeSinceStartupAsDouble;
            var sb = new StringBuilder(320);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendTraceIdentity(sb);
            AppendField(sb, "channel", channel.ToString()); sb.Append(',');
            AppendField(sb, "target", target ?? "null"); sb.Append(',');
            AppendField(sb, "outcome", outcome); sb.Append(',');
            sb.Append("\"realtimeMs\":").Append((now * 1000.0).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(",\"frame\":").Append(Time.frameCount);
            if (startedAt >= 0)
                sb.Append(",\"elapsedMs\":").Append(((now - startedAt) * 1000.0).ToString("F3", CultureInfo.InvariantCulture));
            if (count >= 0)
                sb.Append(",\"count\":").Append(count);
            sb.Append('}');
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Emits a startup timing event on the WindowGeometry channel.
        /// startedAt in seconds from realtime; detail
        /// carries structural/error summaries without raw text.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogStartup(
            string eventName,
            string target,
            double startedAt = -1,
            string detail = null)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0)
                return;

            var now = Time.realtimeSinceStartupAsDouble;
            var sb = new StringBuilder(320);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendTraceIdentity(sb);
            AppendField(sb, "channel", TelemetryChannel.WindowGeometry.ToString()); sb.Append(',');
            AppendField(sb, "target", target ?? "null"); sb.Append(',');
            sb.Append("\"realtimeMs\":").Append((now * 1000.0).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(",\"frame\":").Append(Time.frameCount);
            if (startedAt >= 0)
                sb.Append(",\"elapsedMs\":").Append(((now - startedAt) * 1000.0).ToString("F3", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(detail)) { sb.Append(','); AppendField(sb, "detail", detail); }
            sb.Append('}');
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Logs pointer-specific events for investigating cursor sticking and capture lingering.
        /// Captures current mouse position (PointerMove.position / evt.position), target hit bounds,
        /// and the parent window's world bounds and local edge-distances to isolate the rubber-band boundary.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogPointer(string eventName, VisualElement targetElement, Vector2 mousePosition, string detail = null)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.PointerHitTest) == 0)
                return;

            var sb = new StringBuilder(256);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendField(sb, "channel", TelemetryChannel.PointerHitTest.ToString()); sb.Append(',');
            AppendField(sb, "target", targetElement?.name ?? "null"); sb.Append(',');

            if (targetElement != null)
            {
                AppendField(sb, "class", string.Join(" ", targetElement.GetClasses())); sb.Append(',');

                // Target hit world bounds
                sb.Append("\"targetWorldBound\":{")
                  .Append("\"x\":").Append(targetElement.worldBound.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                  .Append("\"y\":").Append(targetElement.worldBound.y.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                  .Append("\"w\":").Append(targetElement.worldBound.width.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                  .Append("\"h\":").Append(targetElement.worldBound.height.ToString("F1", CultureInfo.InvariantCulture))
                  .Append("},");

                // Find parent WindowFrame to resolve parent window logical geometry boundaries
                var parentFrame = targetElement.GetFirstOfType<WindowFrame>();
                if (parentFrame != null)
                {
                    AppendField(sb, "winId", parentFrame.WindowId ?? parentFrame.name); sb.Append(',');

                    sb.Append("\"winWorldBound\":{")
                      .Append("\"x\":").Append(parentFrame.worldBound.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                      .Append("\"y\":").Append(parentFrame.worldBound.y.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                      .Append("\"w\":").Append(parentFrame.worldBound.width.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                      .Append("\"h\":").Append(parentFrame.worldBound.height.ToString("F1", CultureInfo.InvariantCulture))
                      .Append("},");

                    // Edge distances precisely dissect cursor hit-grid alignment within boundaries
                    float distLeft = mousePosition.x - parentFrame.worldBound.xMin;
                    float distTop = mousePosition.y - parentFrame.worldBound.yMin;
                    float distRight = parentFrame.worldBound.xMax - mousePosition.x;
                    float distBottom = parentFrame.worldBound.yMax - mousePosition.y;

                    sb.Append("\"edgeDists\":{")
                      .Append("\"left\":").Append(distLeft.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                      .Append("\"top\":").Append(distTop.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                      .Append("\"right\":").Append(distRight.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                      .Append("\"bottom\":").Append(distBottom.ToString("F1", CultureInfo.InvariantCulture))
                      .Append("},");
                }
            }

            sb.Append("\"mouse\":{")
              .Append("\"x\":").Append(mousePosition.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
              .Append("\"y\":").Append(mousePosition.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append('}');

            if (!string.IsNullOrEmpty(detail))
            {
                sb.Append(',');
                AppendField(sb, "detail", detail);
            }
            sb.Append('}');

            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Logs window geometry interactions during resizes and drag-moves.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogGeometry(string eventName, VisualElement window, string direction, Vector2 mousePos,
            Vector2 oldSize, Vector2 newSize, Vector2 oldPos, Vector2 newPos)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0)
                return;

            var sb = new StringBuilder(256);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendTraceIdentity(sb, window);
            sb.Append("\"realtimeMs\":").Append((Time.realtimeSinceStartupAsDouble * 1000.0).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(",\"frame\":").Append(Time.frameCount).Append(',');
            AppendField(sb, "channel", TelemetryChannel.WindowGeometry.ToString()); sb.Append(',');
            AppendField(sb, "target", window?.name ?? "null"); sb.Append(',');
            AppendField(sb, "dir", direction ?? "None"); sb.Append(',');

            sb.Append("\"mouse\":{\"x\":").Append(mousePos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"y\":").Append(mousePos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append("},");

            sb.Append("\"size\":{\"oldW\":").Append(oldSize.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"oldH\":").Append(oldSize.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"newW\":").Append(newSize.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"newH\":").Append(newSize.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append("},");

            sb.Append("\"pos\":{\"oldX\":").Append(oldPos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"oldY\":").Append(oldPos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"newX\":").Append(newPos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"newY\":").Append(newPos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append('}');
            sb.Append('}');

            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Logs window tooltip lifecycle events (show, hide, and resolved positioning).
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogTooltip(string eventName, string tooltipText, Vector2 mousePos, Vector2 resolvedPos, string detail = null)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.Tooltips) == 0)
                return;

            var sb = new StringBuilder(256);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendField(sb, "channel", TelemetryChannel.Tooltips.ToString()); sb.Append(',');
            AppendField(sb, "text", tooltipText ?? string.Empty); sb.Append(',');

            sb.Append("\"mouse\":{\"x\":").Append(mousePos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"y\":").Append(mousePos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append("},");

            sb.Append("\"anchor\":{\"x\":").Append(resolvedPos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"y\":").Append(resolvedPos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append('}');

            if (!string.IsNullOrEmpty(detail))
            {
                sb.Append(',');
                AppendField(sb, "detail", detail);
            }
            sb.Append('}');

            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Logs window context menu generation and open registration.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogContextMenu(string eventName, string menuTitle, Vector2 mousePos, int itemCount, string detail = null)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.ContextMenu) == 0)
                return;

            var sb = new StringBuilder(256);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendField(sb, "channel", TelemetryChannel.ContextMenu.ToString()); sb.Append(',');
            AppendField(sb, "title", menuTitle ?? string.Empty); sb.Append(',');

            sb.Append("\"mouse\":{\"x\":").Append(mousePos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"y\":").Append(mousePos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append("},");

            sb.Append("\"items\":").Append(itemCount);

            if (!string.IsNullOrEmpty(detail))
            {
                sb.Append(',');
                AppendField(sb, "detail", detail);
            }
            sb.Append('}');

            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Logs window edge-snapping calculations and layout updates.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogSnapping(string eventName, VisualElement window, Vector2 rawPos, Vector2 snappedPos, string detail = null)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowSnapping) == 0)
                return;

            var sb = new StringBuilder(256);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendField(sb, "channel", TelemetryChannel.WindowSnapping.ToString()); sb.Append(',');
            AppendField(sb, "target", window?.name ?? "null"); sb.Append(',');

            sb.Append("\"raw\":{\"x\":").Append(rawPos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"y\":").Append(rawPos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append("},");

            sb.Append("\"snapped\":{\"x\":").Append(snappedPos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"y\":").Append(snappedPos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append('}');

            if (!string.IsNullOrEmpty(detail))
            {
                sb.Append(',');
                AppendField(sb, "detail", detail);
            }
            sb.Append('}');

            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Logs docking-zone layout calculations, placeholder updates, or panel merges.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogDocking(string eventName, VisualElement window, string dockState, Vector2 mousePos, string detail = null)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowDocking) == 0)
                return;

            var sb = new StringBuilder(256);
            sb.Append("[WFW-TELEM:").Append(eventName).Append("] {");
            AppendField(sb, "channel", TelemetryChannel.WindowDocking.ToString()); sb.Append(',');
            AppendField(sb, "target", window?.name ?? "null"); sb.Append(',');
            AppendField(sb, "state", dockState ?? "None"); sb.Append(',');

            sb.Append("\"mouse\":{\"x\":").Append(mousePos.x.ToString("F1", CultureInfo.InvariantCulture))
              .Append(",\"y\":").Append(mousePos.y.ToString("F1", CultureInfo.InvariantCulture))
              .Append('}');

            if (!string.IsNullOrEmpty(detail))
            {
                sb.Append(',');
                AppendField(sb, "detail", detail);
            }
            sb.Append('}');

            Debug.Log(sb.ToString());
        }

        // JSON format tools
        private static void AppendField(StringBuilder sb, string key, string value)
        {
            sb.Append('"').Append(key).Append("\":\"");
            sb.Append(EscapeJson(value));
            sb.Append('"');
        }

        /// <summary>
        /// Emits a player-theme pipeline tracepoint when the WindowGeometry channel is active.
        /// The entire call is erased by the WFW_TELEMETRY_ENABLED conditional when
        /// that define is absent, so release builds pay zero cost. No raw theme
        /// paths or stylesheet contents are emitted — stage, field, scope type,
        /// attach state, success and count only.
        /// </summary>
        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogPlayerTheme(string stage, string field = null,
            VisualElement scope = null, bool success = true, int count = -1)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0) return;

            var sb = new StringBuilder(256);
            sb.Append("[WFW-TELEM:PLAYER_THEME] {");
            AppendField(sb, "channel",   TelemetryChannel.WindowGeometry.ToString()); sb.Append(',');
            AppendField(sb, "stage",     stage);                                      sb.Append(',');
            AppendField(sb, "field",     field);                                      sb.Append(',');
            AppendField(sb, "scopeType", scope == null ? "none" : scope.GetType().Name);
            sb.Append(',');
            sb.Append("\"attached\":").Append(scope != null && scope.panel != null ? "true" : "false");
            sb.Append(',');
            sb.Append("\"success\":").Append(success ? "true" : "false");
            sb.Append(',');
            sb.Append("\"count\":").Append(count.ToString(CultureInfo.InvariantCulture));
            sb.Append('}');
            Debug.Log(sb.ToString());
        }

        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogThemeSelectorRow(VisualElement row, VisualElement star)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0 || row == null)
                return;
            bool layoutReady = row.panel != null && row.layout.width > 0f && row.layout.height > 0f &&
                               !float.IsNaN(row.layout.width) && !float.IsInfinity(row.layout.width);
            var sb = new StringBuilder(512);
            sb.Append("[WFW-TELEM:THEME_ROW] {");
            AppendField(sb, "channel", TelemetryChannel.WindowGeometry.ToString()); sb.Append(',');
            AppendField(sb, "stage", layoutReady ? "ROW_LAYOUT_OBSERVED" : "ROW_STYLES_NOT_READY"); sb.Append(',');
            sb.Append("\"selected\":").Append(row.ClassListContains("theme-settings-form__line-item--active") ? "true" : "false").Append(',');
            sb.Append("\"default\":").Append(row.ClassListContains("theme-settings-form__line-item--default") ? "true" : "false").Append(',');
            sb.Append("\"layoutReady\":").Append(layoutReady ? "true" : "false");
            if (layoutReady)
            {
                sb.Append(',');
                AppendField(sb, "leftBorderColor", ColorUtility.ToHtmlStringRGBA(row.resolvedStyle.borderLeftColor)); sb.Append(',');
                AppendField(sb, "topBorderColor", ColorUtility.ToHtmlStringRGBA(row.resolvedStyle.borderTopColor)); sb.Append(',');
                AppendField(sb, "backgroundColor", ColorUtility.ToHtmlStringRGBA(row.resolvedStyle.backgroundColor));
                sb.Append(",\"leftBorderWidth\":").Append(row.resolvedStyle.borderLeftWidth.ToString(CultureInfo.InvariantCulture));
                bool starVisible = star != null && star.panel != null && star.resolvedStyle.display != DisplayStyle.None &&
                                   star.resolvedStyle.visibility == Visibility.Visible && star.resolvedStyle.opacity > 0f &&
                                   star.layout.width > 0f && star.layout.height > 0f;
                sb.Append(",\"starVisible\":").Append(starVisible ? "true" : "false");
                if (star != null)
                {
                    var image = star.resolvedStyle.backgroundImage;
                    sb.Append(",\"starImagePresent\":")
                      .Append(image.texture != null || image.vectorImage != null || image.sprite != null || image.renderTexture != null ? "true" : "false");
                    sb.Append(',');
                    AppendField(sb, "starTint", ColorUtility.ToHtmlStringRGBA(star.resolvedStyle.unityBackgroundImageTintColor));
                }
            }
            sb.Append('}');
            Debug.Log(sb.ToString());
        }

        [Conditional("WFW_TELEMETRY_ENABLED")]
        public static void LogThemeNameValidation(TextField field, Label status, bool createEnabled)
        {
            if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0 ||
                field == null || field.panel == null)
                return;

            var input = field.Q<VisualElement>("unity-text-input");
            var sb = new StringBuilder(1024);
            sb.Append("[WFW-TELEM:THEME_NAME_VALIDATION] {");
            AppendField(sb, "channel", TelemetryChannel.WindowGeometry.ToString()); sb.Append(',');
            AppendField(sb, "fieldClasses", string.Join(" ", field.GetClasses())); sb.Append(',');
            sb.Append("\"invalid\":").Append(field.ClassListContains("theme-settings-form__name-invalid") ? "true" : "false");
            sb.Append(",\"createEnabled\":").Append(createEnabled ? "true" : "false");
            bool focused = field.panel.focusController.focusedElement == field ||
                           (field.panel.focusController.focusedElement is VisualElement focusedElement &&
                            field.Contains(focusedElement));
            sb.Append(",\"focused\":").Append(focused ? "true" : "false");
            var errorToken = new CustomStyleProperty<Color>("--wfw-validation-error");
            bool hasErrorToken = field.customStyle.TryGetValue(errorToken, out var resolvedError);
            sb.Append(",\"errorTokenResolved\":").Append(hasErrorToken ? "true" : "false");
            if (hasErrorToken) { sb.Append(','); AppendField(sb, "errorTokenColor", ColorUtility.ToHtmlStringRGBA(resolvedError)); }
            if (input != null)
            {
                sb.Append(','); AppendField(sb, "inputClasses", string.Join(" ", input.GetClasses())); sb.Append(',');
                AppendField(sb, "borderColor", ColorUtility.ToHtmlStringRGBA(input.resolvedStyle.borderLeftColor));
                sb.Append(",\"borderWidth\":").Append(input.resolvedStyle.borderLeftWidth.ToString(CultureInfo.InvariantCulture)); sb.Append(',');
                AppendField(sb, "inlineBorderColorKeyword", input.style.borderLeftColor.keyword.ToString()); sb.Append(',');
                AppendField(sb, "inlineBorderWidthKeyword", input.style.borderLeftWidth.keyword.ToString());
            }
            if (status != null)
            {
                sb.Append(','); AppendField(sb, "statusColor", ColorUtility.ToHtmlStringRGBA(status.resolvedStyle.color));
            }

            int sheets = 0;
            for (var current = (VisualElement)field; current != null; current = current.parent)
                sheets += current.styleSheets.count;
            sb.Append(",\"ancestorSheetCount\":").Append(sheets.ToString(CultureInfo.InvariantCulture));
            sb.Append('}');
            Debug.Log(sb.ToString());
        }

        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r");
        }
        /// <summary>Debug toggle for all telemetry output.</summary>
        public static bool Enabled { get; set; } = false;

        /// <summary>Controls which telemetry channels emit data.</summary>
        public static TelemetryChannel ActiveChannels { get; set; } = TelemetryChannel.All;

        private static readonly HashSet<VisualElement> InteractionRoots = new HashSet<VisualElement>();

        private sealed class InteractionObserver : IDisposable
        {
            private readonly VisualElement _root;
            private bool _disposed;

            internal InteractionObserver(VisualElement root)
            {
                _root = root;
                if (!InteractionRoots.Add(root))
                    throw new InvalidOperationException("A telemetry observer already owns this root.");
                root.RegisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
                root.RegisterCallback<ChangeEvent<string>>(OnString, TrickleDown.TrickleDown);
                root.RegisterCallback<ChangeEvent<bool>>(OnBool, TrickleDown.TrickleDown);
                root.RegisterCallback<ChangeEvent<int>>(OnInt, TrickleDown.TrickleDown);
                root.RegisterCallback<ChangeEvent<float>>(OnFloat, TrickleDown.TrickleDown);
                root.RegisterCallback<ChangeEvent<Color>>(OnColor, TrickleDown.TrickleDown);
                root.RegisterCallback<ChangeEvent<UnityEngine.Object>>(OnObject, TrickleDown.TrickleDown);
                root.RegisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
                root.RegisterCallback<FocusOutEvent>(OnFocusOut, TrickleDown.TrickleDown);
                root.RegisterCallback<TransitionRunEvent>(OnTransitionRun, TrickleDown.TrickleDown);
                root.RegisterCallback<TransitionEndEvent>(OnTransitionEnd, TrickleDown.TrickleDown);
                root.RegisterCallback<TransitionCancelEvent>(OnTransitionCancel, TrickleDown.TrickleDown);
            }

            // Capture ownership by nearest observed ancestor only. This keeps
            // whole-framework, page, field, button, and user-plugin observers from
            // double counting one interaction, while still logging every target for
            // a given observed root. Disabled telemetry is a pure no-op.
            private void Emit(string operation, EventBase evt)
            {
                if (!Enabled || (ActiveChannels & TelemetryChannel.WindowGeometry) == 0)
                    return;
                var target = evt.target as VisualElement;
                for (var current = target; current != null; current = current.parent)
                {
                    if (InteractionRoots.Contains(current))
                    {
                        if (!ReferenceEquals(current, _root))
                            return;
                        break;
                    }
                }
                LogOperation(
                    operation,
                    TelemetryChannel.WindowGeometry,
                    target == null ? "UnknownElement" : target.GetType().Name,
                    "Observed");
            }
            private void OnClick(ClickEvent evt) => Emit("UI_CLICK", evt);
            private void OnString(ChangeEvent<string> evt)
            {
                // Marquee Label text changes every animation frame; TextElement targets
                // are excluded to stabilize all-overflow captures without needing a
                // global channel disable.
                if (evt.target is TextElement) return;
                Emit("UI_STRING_CHANGED", evt);
            }
            private void OnBool(ChangeEvent<bool> evt) => Emit("UI_BOOL_CHANGED", evt);
            private void OnInt(ChangeEvent<int> evt) => Emit("UI_INT_CHANGED", evt);
            private void OnFloat(ChangeEvent<float> evt)
            {
                if (evt.target is ProgressBar) return;
                Emit("UI_FLOAT_CHANGED", evt);
            }
            private void OnColor(ChangeEvent<Color> evt) => Emit("UI_COLOR_CHANGED", evt);
            private void OnObject(ChangeEvent<UnityEngine.Object> evt) => Emit("UI_ASSET_CHANGED", evt);
            private void OnFocusIn(FocusInEvent evt) => Emit("UI_FOCUS_ENTER", evt);
            private void OnFocusOut(FocusOutEvent evt) => Emit("UI_FOCUS_LEAVE", evt);
            private void OnTransitionRun(TransitionRunEvent evt) => Emit("UI_TRANSITION_RUN", evt);
            private void OnTransitionEnd(TransitionEndEvent evt) => Emit("UI_TRANSITION_END", evt);
            private void OnTransitionCancel(TransitionCancelEvent evt) => Emit("UI_TRANSITION_CANCEL", evt);

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                InteractionRoots.Remove(_root);
                _root.UnregisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
                _root.UnregisterCallback<ChangeEvent<string>>(OnString, TrickleDown.TrickleDown);
                _root.UnregisterCallback<ChangeEvent<bool>>(OnBool, TrickleDown.TrickleDown);
                _root.UnregisterCallback<ChangeEvent<int>>(OnInt, TrickleDown.TrickleDown);
                _root.UnregisterCallback<ChangeEvent<float>>(OnFloat, TrickleDown.TrickleDown);
                _root.UnregisterCallback<ChangeEvent<Color>>(OnColor, TrickleDown.TrickleDown);
                _root.UnregisterCallback<ChangeEvent<UnityEngine.Object>>(OnObject, TrickleDown.TrickleDown);
                _root.UnregisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
                _root.UnregisterCallback<FocusOutEvent>(OnFocusOut, TrickleDown.TrickleDown);
                _root.UnregisterCallback<TransitionRunEvent>(OnTransitionRun, TrickleDown.TrickleDown);
                _root.UnregisterCallback<TransitionEndEvent>(OnTransitionEnd, TrickleDown.TrickleDown);
                _root.UnregisterCallback<TransitionCancelEvent>(OnTransitionCancel, TrickleDown.TrickleDown);
            }
        }

        public readonly struct OperationScope : IDisposable
        {
            private readonly string _operation;
            private readonly string _target;
            private readonly TelemetryChannel _channel;
            private readonly double _startedAt;

            internal OperationScope(string operation, TelemetryChannel channel, string target)
            {
                _operation = operation;
                _target = target;
                _channel = channel;
                _startedAt = Time.realtimeSinceStartupAsDouble;
                LogOperation(operation + "_BEGIN", channel, target, "Entered", count: -1);
            }

            public void Dispose()
            {
                if (_operation != null)
                    LogOperation(_operation + "_END", _channel, _target, "Exited", _startedAt, -1);
            }
        }
    }
}
