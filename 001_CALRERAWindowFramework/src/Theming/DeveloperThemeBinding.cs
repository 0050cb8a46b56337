/*
 * Applies a developer theme's rules as inline style values on the elements under one scope
 * element, and puts back the earlier values when rules stop applying or the binding is released. A
 * full pass walks the scope's hierarchy, caches which rules each element may take, records each
 * property's earlier inline value and writes the winning rule's resolved value. A state pass only
 * rechecks cached elements whose rules carry states, using the hover and press sets kept from
 * pointer events. Pointer events refresh at once, while focus, value, style and attach events go
 * through Queue, which merges requests into one scheduled Refresh. Detaching the scope, or calling
 * Dispose, restores owned values and removes every callback.
 */
namespace CALRERA.WindowFramework.Theming {
    using CALRERA.WindowFramework.Telemetry;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UIElements;

    // <summary>DeveloperThemeBinding applies one developer theme definition to the elements inside a UI scope.</summary>
    // <preconditions>Created and used only on the UI thread.</preconditions>
    // <postconditions>Inline style values written by the binding are restored on release unless newer writes replaced them.</postconditions>
    internal sealed class DeveloperThemeBinding : IDisposable {
        /// <summary>
        /// The root of the walk: full passes start here, Down stops marking ancestors here, and the
        /// scope's own detach releases the binding.
        /// </summary>
        private readonly VisualElement _scope;
        private readonly DeveloperThemeDefinition _definition;
        /// <summary>
        /// Named values that Resolve looks up by a rule's Key first; a numeric value must be a
        /// boxed float for ConvertValue's cast to succeed.
        /// </summary>
        private readonly IReadOnlyDictionary<string, object> _values;
        /// <summary>
        /// Framework values consulted after _values; when this is null, TryFrameworkValue returns
        /// false.
        /// </summary>
        private readonly PlayerThemeValues _framework;
        /// <summary>
        /// One compiled selector per distinct selector string, compared ordinally, shared by all
        /// rules that use that string.
        /// </summary>
        private readonly Dictionary<string, DeveloperThemeSelector.Compiled> _selectors = new Dictionary<string, DeveloperThemeSelector.Compiled>(StringComparer.Ordinal);
        /// <summary>
        /// Per element, the rules whose selector matched with the final Matches argument true
        /// during the last full pass; a state pass rechecks only these keys.
        /// </summary>
        private readonly Dictionary<VisualElement, List<DeveloperThemeDefinition.Rule>> _candidates = new Dictionary<VisualElement, List<DeveloperThemeDefinition.Rule>>();
        /// <summary>
        /// Per element and property name, the ownership record holding the value seen before the
        /// binding wrote and the value it wrote.
        /// </summary>
        private readonly Dictionary<VisualElement, Dictionary<string, Property>> _properties = new Dictionary<VisualElement, Dictionary<string, Property>>();
        /// <summary>
        /// Elements that currently carry this binding's callbacks; Track adds to it, and callers of
        /// Untrack remove from it.
        /// </summary>
        private readonly HashSet<VisualElement> _watched = new HashSet<VisualElement>();
        /// <summary>
        /// Elements the pointer is over, and elements marked by a press; both sets are passed to
        /// every Matches call.
        /// </summary>
        private readonly HashSet<VisualElement> _hovered = new HashSet<VisualElement>();
        private readonly HashSet<VisualElement> _active = new HashSet<VisualElement>();
        /// <summary>
        /// Pending scheduled refresh, or null; a non-null value makes Queue merge requests instead
        /// of scheduling another.
        /// </summary>
        private IVisualElementScheduledItem _scheduled;
        /// <summary>
        /// Cause label for the pending refresh, used only in telemetry.
        /// </summary>
        private string _scheduledCause = "Scheduled";
        /// <summary>
        /// Time of the last telemetry sample; -1 means none yet, so the first observed refresh
        /// always logs.
        /// </summary>
        private double _lastTelemetryAt = -1d;
        /// <summary>
        /// Counters summed across refreshes between samples and reset after each log.
        /// </summary>
        private int _telemetryRefreshes;
        private int _telemetryChecks;
        private int _telemetryWrites;
        /// <summary>
        /// _refreshing blocks nested Refresh calls, which are dropped rather than deferred;
        /// _scheduledStateOnly stays true only while every merged request asked for a state pass.
        /// </summary>
        private bool _disposed, _refreshing, _scheduledStateOnly;

        // <summary>DeveloperThemeBinding compiles the definition's selectors and performs the initial application pass.</summary>
        // <preconditions>scope, definition, and values are retained; framework is the completed generic capability or null.</preconditions>
        // <postconditions>The binding is released again if the initial pass fails.</postconditions>
        // <exceptions cref="System.ArgumentNullException">scope is null.</exceptions>
        internal DeveloperThemeBinding(VisualElement scope, DeveloperThemeDefinition definition, IReadOnlyDictionary<string, object> values, PlayerThemeValues framework) {
            _scope = scope ?? throw new ArgumentNullException(nameof(scope));
            _definition = definition;
            _values = values;
            _framework = framework;
            try {
                // Duplicate selector strings are compiled once; this must run before Refresh,
                // which indexes _selectors for every rule without checking.
                foreach (var rule in _definition.Rules) if (!_selectors.ContainsKey(rule.Selector)) _selectors.Add(rule.Selector, new DeveloperThemeSelector.Compiled(rule.Selector));
                // Registered in the trickle-down phase, separate from the bubble-phase Attach that
                // Track adds to the scope, so Dispose removes this one with the matching phase
                // argument.
                _scope.RegisterCallback<AttachToPanelEvent>(Attach, TrickleDown.TrickleDown);
                // Runs the first full pass synchronously, so styles are in place before the
                // constructor returns.
                Refresh(false, "Initial");
            } catch {
                // Restores any values the partial pass already wrote and removes the callbacks it
                // registered before the exception propagates.
                Dispose();
                throw;
            }
        }

        // <summary>Queue schedules one refresh pass, coalescing requests made before it runs.</summary>
        // <preconditions>Called only on the UI thread.</preconditions>
        // <postconditions>The next application pass observes every request already accepted before this call.</postconditions>
        private void Queue(string cause = "Scheduled", bool stateOnly = false) {
            // Requests after Dispose are ignored; Dispose has already paused the pending item.
            if (_disposed) return;
            if (_scheduled != null) {
                // Merging with AND means one full request turns the pending pass into a full one;
                // for example FocusIn (state) followed by Attach (full) yields a full pass
                // labelled Coalesced.
                _scheduledStateOnly &= stateOnly;
                if (_scheduledCause != cause) _scheduledCause = "Coalesced";
                return;
            }
            _scheduledCause = cause;
            _scheduledStateOnly = stateOnly;
            // The callback clears _scheduled before refreshing, so requests raised during that
            // pass schedule a new run; the flags are read when it runs, not when it was scheduled.
            _scheduled = _scope.schedule.Execute(() => { _scheduled = null; if (!_disposed) Refresh(_scheduledStateOnly, _scheduledCause); });
        }
        // <summary>Track registers the binding's event callbacks on one element once.</summary>
        // <preconditions>Called only on the UI thread.</preconditions>
        // <postconditions>The element is watched for pointer, focus, value, panel, and style changes.</postconditions>
        private void Track(VisualElement element) {
            // HashSet.Add returns false for an element already watched, so repeated full passes
            // never register a callback twice.
            if (!_watched.Add(element)) return;
            element.RegisterCallback<PointerEnterEvent>(Enter);
            element.RegisterCallback<PointerLeaveEvent>(Leave);
            element.RegisterCallback<PointerDownEvent>(Down);
            element.RegisterCallback<PointerUpEvent>(Up);
            element.RegisterCallback<PointerCancelEvent>(Cancel);
            element.RegisterCallback<FocusInEvent>(Focus);
            element.RegisterCallback<FocusOutEvent>(Blur);
            element.RegisterCallback<ChangeEvent<bool>>(Changed);
            element.RegisterCallback<AttachToPanelEvent>(Attach);
            // Detach lets the binding restore an element's values as soon as it leaves the panel,
            // ahead of the next full pass.
            element.RegisterCallback<DetachFromPanelEvent>(Detach);
            element.RegisterCallback<CustomStyleResolvedEvent>(Styles);
        }

        // <summary>Untrack releases the binding's event callbacks on one element.</summary>
        // <preconditions>The element was previously tracked.</preconditions>
        // <postconditions>The element's callbacks and hover and press state are removed.</postconditions>
        private void Untrack(VisualElement element) {
            // Clears only callbacks and state sets; removing the element from _watched is left to
            // the caller, as Dispose iterates _watched while calling this.
            element.UnregisterCallback<PointerEnterEvent>(Enter); element.UnregisterCallback<PointerLeaveEvent>(Leave);
            element.UnregisterCallback<PointerDownEvent>(Down); element.UnregisterCallback<PointerUpEvent>(Up); element.UnregisterCallback<PointerCancelEvent>(Cancel);
            element.UnregisterCallback<FocusInEvent>(Focus); element.UnregisterCallback<FocusOutEvent>(Blur); element.UnregisterCallback<ChangeEvent<bool>>(Changed);
            element.UnregisterCallback<AttachToPanelEvent>(Attach); element.UnregisterCallback<DetachFromPanelEvent>(Detach);
            element.UnregisterCallback<CustomStyleResolvedEvent>(Styles); _hovered.Remove(element); _active.Remove(element);
        }
        // <summary>EventOwner resolves the nearest watched element on the event path.</summary>
        // <postconditions>Returns that element only while the event is delivered to it, otherwise null.</postconditions>
        private VisualElement EventOwner(EventBase evt) {
            // Walks from the event target up to the first watched element, which may be the target
            // itself.
            VisualElement element = evt.target as VisualElement;
            while (element != null && !_watched.Contains(element)) element = element.parent;
            // Comparing with currentTarget means only that nearest watched element acts on a
            // bubbling event, so one event is not handled again by each watched ancestor; a target
            // with no watched ancestor yields null.
            return evt.currentTarget == element ? element : null;
        }
        // <summary>Enter marks the element as hovered and refreshes its state-qualified values.</summary>
        private void Enter(PointerEnterEvent evt) { if (evt.currentTarget == evt.target && evt.target is VisualElement element && _hovered.Add(element)) Refresh(true, "PointerEnter", element); }
        // <summary>Leave clears the element's hover state and refreshes its state-qualified values.</summary>
        private void Leave(PointerLeaveEvent evt) { if (evt.currentTarget == evt.target && evt.target is VisualElement element && _hovered.Remove(element)) Refresh(true, "PointerLeave", element); }
        // <summary>Down marks the pressed element and its ancestors up to the scope as active, and revisits every state candidate, as the ancestors may carry active rules.</summary>
        private void Down(PointerDownEvent evt) { var owner = EventOwner(evt); if (owner == null) return; for (var element = evt.target as VisualElement; element != null; element = element == _scope ? null : element.parent) _active.Add(element); Refresh(true, "PointerDown"); }
        // <summary>Up clears the active state when the pointer is released.</summary>
        private void Up(PointerUpEvent evt) { if (EventOwner(evt) != null && _active.Count > 0) { _active.Clear(); Refresh(true, "PointerUp"); } }
        // <summary>Cancel clears the active state when the pointer is cancelled.</summary>
        private void Cancel(PointerCancelEvent evt) { if (EventOwner(evt) != null && _active.Count > 0) { _active.Clear(); Refresh(true, "PointerCancel"); } }
        // <summary>Focus queues a state refresh when a watched element gains focus.</summary>
        private void Focus(FocusInEvent evt) { if (EventOwner(evt) != null) Queue("FocusIn", true); }
        // <summary>Blur queues a state refresh when a watched element loses focus.</summary>
        private void Blur(FocusOutEvent evt) { if (EventOwner(evt) != null) Queue("FocusOut", true); }
        // <summary>Changed queues a state refresh when a watched toggle value changes.</summary>
        private void Changed(ChangeEvent<bool> evt) { if (EventOwner(evt) != null) Queue("ValueChanged", true); }
        // <summary>Attach queues a full refresh so newly attached content enters the binding.</summary>
        private void Attach(AttachToPanelEvent evt) => Queue("Attach");
        // <summary>Styles queues a state refresh after Unity publishes custom properties.</summary>
        private void Styles(CustomStyleResolvedEvent evt) => Queue("StyleResolved", true);
        // <summary>Detach restores values of a detached element, or releases the binding when the scope itself detaches.</summary>
        // <postconditions>Restored ownership records are released exactly once.</postconditions>
        private void Detach(DetachFromPanelEvent evt) {
            // The scope always carries the bubble-phase Detach from Track, since each full pass
            // adds it to callbacks.
            if (evt.target == _scope) { Dispose(); return; }
            if (evt.target is VisualElement element) {
                // Restores this element's records now; any records the walk no longer reaches are
                // restored by the queued full pass.
                if (_properties.TryGetValue(element, out var owned)) { foreach (var property in owned.Values) Restore(property); _properties.Remove(element); }
                _candidates.Remove(element);
            }
            // A full pass is queued so caches, callbacks and the remaining records match the tree
            // without this element.
            Queue();
        }

        /// <summary>
        /// Refresh has two modes. A full pass (stateChange false) walks every element under the
        /// scope, rebuilds _candidates, restores records of elements it no longer reaches and
        /// retracks callbacks. A state pass rechecks only cached candidates with stateful rules,
        /// optionally limited to changedElement and its descendants, and leaves caches and
        /// callbacks as they are. Both modes pick the winning rule per property and write it.
        /// </summary>
        internal void Refresh(bool stateChange = false, string cause = "OwnerRefresh", VisualElement changedElement = null) {
            if (_disposed || _refreshing) return;
            // Telemetry is counted only when enabled with the WindowGeometry channel active; the
            // failure log below does not depend on this.
            bool observe = WindowFrameTelemetry.Enabled && (WindowFrameTelemetry.ActiveChannels & TelemetryChannel.WindowGeometry) != 0;
            double started = observe ? Time.realtimeSinceStartupAsDouble : 0d;
            int elementsWalked = 0, selectorChecks = 0, writes = 0;
            if (observe) ++_telemetryRefreshes;
            _refreshing = true;
            try {
                var walked = new HashSet<VisualElement>();
                // Only a full pass collects the elements to watch; the scope is always kept so its
                // detach can release the binding.
                var callbacks = stateChange ? null : new HashSet<VisualElement> { _scope };
                var stack = new Stack<VisualElement>();
                if (stateChange) foreach (var candidate in _candidates) {
                    // With changedElement set, only that element and candidates inside it are
                    // rechecked, as pointer enter and leave request.
                    if (changedElement != null && changedElement != candidate.Key && !changedElement.Contains(candidate.Key)) continue;
                    // An element is pushed if any of its cached rules has states; elements whose
                    // rules have none are not revisited in a state pass.
                    foreach (var rule in candidate.Value) if (_selectors[rule.Selector].HasStates) { stack.Push(candidate.Key); break; }
                } else stack.Push(_scope);
                while (stack.Count > 0) {
                    var element = stack.Pop();
                    // Checked before adding, so at most 4096 elements are processed in one pass;
                    // the next one throws, which the catch logs and rethrows, and in the
                    // constructor this also releases the binding.
                    if (walked.Count >= 4096) throw new InvalidOperationException("Developer scope exceeds supported element budget.");
                    walked.Add(element);
                    if (observe) ++elementsWalked;
                    List<DeveloperThemeDefinition.Rule> candidates;
                    if (!stateChange) {
                        // Children are pushed before the match test, so an unmatched element's
                        // subtree is still walked.
                        foreach (var child in element.hierarchy.Children()) stack.Push(child);
                        candidates = null;
                        bool matched = false, stateful = false;
                        foreach (var rule in _definition.Rules) {
                            if (observe) ++selectorChecks;
                            var selector = _selectors[rule.Selector];
                            // Candidacy uses Matches with true as the last argument; the
                            // per-property choice below uses false.
                            if (!selector.Matches(element, _scope, _hovered, _active, true)) continue;
                            (candidates ?? (candidates = new List<DeveloperThemeDefinition.Rule>())).Add(rule);
                            // The element is kept only if at least one candidate rule has a
                            // non-empty Key; otherwise it is dropped and its records restored,
                            // even when keyless rules matched.
                            matched |= !string.IsNullOrEmpty(rule.Key);
                            stateful |= selector.HasStates;
                        }
                        if (!matched) {
                            _candidates.Remove(element);
                            if (_properties.TryGetValue(element, out var stale)) {
                                foreach (var property in stale.Values) Restore(property);
                                _properties.Remove(element);
                            }
                            // Skips matching and writing for this element; its children were
                            // already pushed.
                            continue;
                        }
                        _candidates[element] = candidates;
                        callbacks.Add(element);
                        // For stateful rules, ancestors up to and including the scope are watched
                        // too, so pointer, focus and value events on them can trigger state
                        // passes.
                        if (stateful) for (var ancestor = element.parent; ancestor != null; ancestor = ancestor.parent) {
                            callbacks.Add(ancestor);
                            if (ancestor == _scope) break;
                        }
                    } else candidates = _candidates[element];
                    var matches = new Dictionary<string, DeveloperThemeDefinition.Rule>(StringComparer.Ordinal);
                    foreach (var rule in candidates) {
                        if (observe) ++selectorChecks;
                        if (!_selectors[rule.Selector].Matches(element, _scope, _hovered, _active, false)) continue;
                        // Higher Specificity wins and ties go to the later Order, with equal Order
                        // also replacing; for example specificity 10 order 1 loses to specificity
                        // 10 order 3, and both lose to specificity 20 order 0.
                        if (!matches.TryGetValue(rule.Property, out var current) || rule.Specificity > current.Specificity || rule.Specificity == current.Specificity && rule.Order >= current.Order) matches[rule.Property] = rule;
                    }
                    // A record map is created for every element reached here, even if no rule
                    // matched with false.
                    if (!_properties.TryGetValue(element, out var state)) _properties[element] = state = new Dictionary<string, Property>(StringComparer.Ordinal);
                    foreach (var match in matches) {
                        if (!state.TryGetValue(match.Key, out var property)) {
                            // Original holds the inline value before the first write; Read throws
                            // ArgumentException here for an unsupported property name.
                            state.Add(match.Key, property = new Property { Element = element, Name = match.Key, Original = Read(element, match.Key) });
                            // OriginalDefault is captured when the record is created, and again
                            // on each new ownership of the default below.
                            if (element is WindowFrame created && (match.Key == "width" || match.Key == "height")) property.OriginalDefault = match.Key == "width" ? created.DefaultWidth : created.DefaultHeight;
                        }
                        // Once suppressed, a property is left alone for as long as its record
                        // exists.
                        if (property.Suppressed) continue;
                        var value = ConvertValue(match.Value, Resolve(match.Value));
                        // In a full pass, an owned value that no longer equals what the binding
                        // wrote means other code wrote it, so the binding drops ownership without
                        // restoring and stops writing that property; a state pass skips this test
                        // and writes over it.
                        if (property.Owned && !Read(element, property.Name).Equals(property.Applied) && !stateChange) { property.Suppressed = true; property.Owned = false; continue; }
                        // Re-reading Original whenever ownership is retaken after a Restore keeps
                        // the baseline current.
                        if (!property.Owned) property.Original = Read(element, property.Name);
                        // Writing only on change leaves styles that already hold the value
                        // untouched.
                        if (!Read(element, property.Name).Equals(value)) {
                            Write(element, property.Name, value);
                            if (observe) ++writes;
                        }
                        property.Applied = value; property.Owned = true;
                        // For WindowFrame width and height, the frame's DefaultWidth or
                        // DefaultHeight follows the length too.
                        if (element is WindowFrame frame && (match.Key == "width" || match.Key == "height")) {
                            float currentDefault = match.Key == "width" ? frame.DefaultWidth : frame.DefaultHeight;
                            // The default is taken when not yet owned, or kept while it still
                            // equals the last applied value; if other code changed it, for example
                            // from 640 to 800, the binding leaves 800 in place.
                            if (!property.DefaultOwned || currentDefault == property.AppliedDefault) {
                                if (!property.DefaultOwned) property.OriginalDefault = currentDefault;
                                // Takes the float inside the StyleLength's Length.
                                property.AppliedDefault = ((StyleLength)value).value.value;
                                if (match.Key == "width") frame.DefaultWidth = property.AppliedDefault; else frame.DefaultHeight = property.AppliedDefault;
                                property.DefaultOwned = true;
                            }
                        }
                    }
                    // Properties whose rule stopped matching, for example a hover rule after the
                    // pointer leaves, are restored but keep their records.
                    foreach (var property in state) if (!matches.ContainsKey(property.Key)) Restore(property.Value);
                }
                // Cleanup and callback changes happen only in a full pass, the only mode that
                // visits every reachable element.
                if (!stateChange) {
                    var obsoleteElements = new List<VisualElement>();
                    // Records of elements the walk did not reach, such as removed or detached
                    // ones, are restored and dropped.
                    foreach (var element in _properties.Keys) if (!walked.Contains(element)) obsoleteElements.Add(element);
                    foreach (var element in obsoleteElements) { var properties = _properties[element]; foreach (var property in properties.Values) Restore(property); _properties.Remove(element); _candidates.Remove(element); }
                    obsoleteElements.Clear();
                    foreach (var element in _candidates.Keys) if (!walked.Contains(element)) obsoleteElements.Add(element);
                    foreach (var element in obsoleteElements) _candidates.Remove(element);
                    obsoleteElements.Clear();
                    // Untracks elements no longer needed, then tracks the new set; Track ignores
                    // those already watched.
                    foreach (var element in _watched) if (!callbacks.Contains(element)) obsoleteElements.Add(element);
                    foreach (var element in obsoleteElements) { Untrack(element); _watched.Remove(element); }
                    foreach (var element in callbacks) Track(element);
                }
                if (observe) {
                    _telemetryChecks += selectorChecks; _telemetryWrites += writes;
                    double currentTime = Time.realtimeSinceStartupAsDouble;
                    // Samples at most once per second; between logs only the counters grow.
                    if (_lastTelemetryAt < 0d || currentTime - _lastTelemetryAt >= 1d) {
                        _lastTelemetryAt = currentTime;
                        // This entry carries the current pass's start time and walk count; the
                        // others report totals since the last sample and current collection sizes.
                        WindowFrameTelemetry.LogOperation("DEV_BIND_REFRESH", TelemetryChannel.WindowGeometry, _definition.Namespace, cause, started, elementsWalked);
                        WindowFrameTelemetry.LogOperation("DEV_BIND_REFRESH_REQUESTS", TelemetryChannel.WindowGeometry, _definition.Namespace, "Sampled", -1d, _telemetryRefreshes);
                        WindowFrameTelemetry.LogOperation("DEV_BIND_SELECTOR_CHECKS", TelemetryChannel.WindowGeometry, _definition.Namespace, "Sampled", -1d, _telemetryChecks);
                        WindowFrameTelemetry.LogOperation("DEV_BIND_PROPERTY_WRITES", TelemetryChannel.WindowGeometry, _definition.Namespace, "Sampled", -1d, _telemetryWrites);
                        WindowFrameTelemetry.LogOperation("DEV_BIND_TARGETS", TelemetryChannel.WindowGeometry, _definition.Namespace, "Bound", -1d, _properties.Count);
                        WindowFrameTelemetry.LogOperation("DEV_BIND_CALLBACK_TARGETS", TelemetryChannel.WindowGeometry, _definition.Namespace, "Tracked", -1d, _watched.Count);
                        _telemetryRefreshes = _telemetryChecks = _telemetryWrites = 0;
                    }
                }
            } catch {
                // Logged for every failure, whether or not observe is set; started is 0 when it is
                // not.
                WindowFrameTelemetry.LogOperation("DEV_BIND_REFRESH_FAILED", TelemetryChannel.WindowGeometry, _definition.Namespace, cause, started, elementsWalked);
                throw;
            } finally { _refreshing = false; }
        }
        // <summary>Resolve picks a rule's value from the supplied values, then the framework values, then the rule's own literal.</summary>
        private object Resolve(DeveloperThemeDefinition.Rule rule) {
            // A value supplied under the rule's Key takes precedence; an empty Key skips the
            // lookup.
            if (!string.IsNullOrEmpty(rule.Key) && _values.TryGetValue(rule.Key, out var value)) return value;
            if (TryFrameworkValue(rule, _framework, out var framework)) return framework;
            // Literal fallbacks by kind; any other kind, color included, parses Text as an HTML
            // color string and returns the color the parse produced.
            if (rule.Kind == "number") return rule.Number;
            if (rule.Kind == "image") return rule.Image;
            ColorUtility.TryParseHtmlString(rule.Text, out var color);
            return color;
        }
        // <summary>TryFrameworkValue reads the rule's framework token from the framework values by the rule's kind.</summary>
        // <postconditions>Returns false when no framework values or token are available.</postconditions>
        internal static bool TryFrameworkValue(DeveloperThemeDefinition.Rule rule, PlayerThemeValues values, out object value) {
            // Each kind reads through its own typed getter; a kind other than number, color or
            // image returns false.
            value = null;
            if (values == null || string.IsNullOrEmpty(rule.FrameworkToken)) return false;
            if (rule.Kind == "number" && values.TryGetNumber(rule.FrameworkToken, out var number)) { value = number; return true; }
            if (rule.Kind == "color" && values.TryGetColor(rule.FrameworkToken, out var color)) { value = color; return true; }
            if (rule.Kind == "image" && values.TryGetTexture(rule.FrameworkToken, out var texture)) { value = texture; return true; }
            return false;
        }
        // <summary>ConvertValue wraps a resolved value in the style type of the rule's property.</summary>
        private static object ConvertValue(DeveloperThemeDefinition.Rule rule, object value) {
            // The casts unbox the resolved value, so it must already be a Color, a Texture2D or
            // null, or a boxed float for other kinds; any other type throws InvalidCastException.
            if (rule.Kind == "color") return new StyleColor((Color)value);
            // A null image is written as StyleKeyword.Null.
            if (rule.Kind == "image") return value == null ? new StyleBackground(StyleKeyword.Null) : new StyleBackground((Texture2D)value);
            // Only border-*-width properties take StyleFloat, matching their inline style type;
            // all other numeric properties take StyleLength.
            if (rule.Property.EndsWith("-width", StringComparison.Ordinal) && rule.Property.StartsWith("border-", StringComparison.Ordinal)) return new StyleFloat((float)value);
            return new StyleLength((float)value);
        }
        // <summary>Restore reapplies inline style observed before the binding wrote its value.</summary>
        // <postconditions>Values changed since the binding wrote them are left as they are.</postconditions>
        private static void Restore(Property property) {
            // Writes Original back only if the value is still the one the binding applied, so a
            // newer write by other code is kept.
            if (property.Owned && Read(property.Element, property.Name).Equals(property.Applied)) Write(property.Element, property.Name, property.Original);
            // The WindowFrame default is returned under the same rule, compared with
            // AppliedDefault.
            if (property.DefaultOwned && property.Element is WindowFrame frame) {
                if (property.Name == "width" && frame.DefaultWidth == property.AppliedDefault) frame.DefaultWidth = property.OriginalDefault;
                if (property.Name == "height" && frame.DefaultHeight == property.AppliedDefault) frame.DefaultHeight = property.OriginalDefault;
            }
            // Ownership is dropped whether or not anything was restored; Suppressed and the record
            // itself are left to the caller.
            property.Owned = property.DefaultOwned = false;
        }
        // <summary>Read returns the current inline style value of one supported property.</summary>
        // <exceptions cref="System.ArgumentException">The property name is not supported.</exceptions>
        internal static object Read(VisualElement e, string p) => p switch {
            "width" => e.style.width, "height" => e.style.height, "min-width" => e.style.minWidth, "min-height" => e.style.minHeight, "max-width" => e.style.maxWidth,
            "max-height" => e.style.maxHeight, "padding-left" => e.style.paddingLeft, "padding-right" => e.style.paddingRight, "padding-top" => e.style.paddingTop,
            "padding-bottom" => e.style.paddingBottom, "margin-left" => e.style.marginLeft, "margin-right" => e.style.marginRight, "margin-top" => e.style.marginTop,
            "margin-bottom" => e.style.marginBottom, "border-left-width" => e.style.borderLeftWidth, "border-right-width" => e.style.borderRightWidth,
            "border-top-width" => e.style.borderTopWidth, "border-bottom-width" => e.style.borderBottomWidth, "border-top-left-radius" => e.style.borderTopLeftRadius,
            "border-top-right-radius" => e.style.borderTopRightRadius, "border-bottom-left-radius" => e.style.borderBottomLeftRadius,
            "border-bottom-right-radius" => e.style.borderBottomRightRadius, "background-color" => e.style.backgroundColor, "color" => e.style.color,
            "border-left-color" => e.style.borderLeftColor, "border-right-color" => e.style.borderRightColor, "border-top-color" => e.style.borderTopColor,
            "border-bottom-color" => e.style.borderBottomColor, "background-image" => e.style.backgroundImage, _ => throw new ArgumentException("Unsupported prepared property.")
        };
        // <summary>Write applies one converted value to the inline style of one supported property.</summary>
        // <exceptions cref="System.ArgumentException">The property name is not supported.</exceptions>
        private static void Write(VisualElement e, string p, object v) {
            // Each case casts to the style type ConvertValue produces for that property; a
            // mismatched value throws InvalidCastException.
            switch (p) {
                case "width": e.style.width = (StyleLength)v; break; case "height": e.style.height = (StyleLength)v; break; case "min-width": e.style.minWidth = (StyleLength)v; break; case "min-height": e.style.minHeight = (StyleLength)v; break; case "max-width": e.style.maxWidth = (StyleLength)v; break;
                case "max-height": e.style.maxHeight = (StyleLength)v; break; case "padding-left": e.style.paddingLeft = (StyleLength)v; break; case "padding-right": e.style.paddingRight = (StyleLength)v; break; case "padding-top": e.style.paddingTop = (StyleLength)v; break;
                case "padding-bottom": e.style.paddingBottom = (StyleLength)v; break; case "margin-left": e.style.marginLeft = (StyleLength)v; break; case "margin-right": e.style.marginRight = (StyleLength)v; break; case "margin-top": e.style.marginTop = (StyleLength)v; break;
                case "margin-bottom": e.style.marginBottom = (StyleLength)v; break; case "border-left-width": e.style.borderLeftWidth = (StyleFloat)v; break; case "border-right-width": e.style.borderRightWidth = (StyleFloat)v; break; case "border-top-width": e.style.borderTopWidth = (StyleFloat)v; break;
                case "border-bottom-width": e.style.borderBottomWidth = (StyleFloat)v; break; case "border-top-left-radius": e.style.borderTopLeftRadius = (StyleLength)v; break; case "border-top-right-radius": e.style.borderTopRightRadius = (StyleLength)v; break;
                case "border-bottom-left-radius": e.style.borderBottomLeftRadius = (StyleLength)v; break; case "border-bottom-right-radius": e.style.borderBottomRightRadius = (StyleLength)v; break; case "background-color": e.style.backgroundColor = (StyleColor)v; break; case "color": e.style.color = (StyleColor)v; break;
                case "border-left-color": e.style.borderLeftColor = (StyleColor)v; break; case "border-right-color": e.style.borderRightColor = (StyleColor)v; break; case "border-top-color": e.style.borderTopColor = (StyleColor)v; break;
                case "border-bottom-color": e.style.borderBottomColor = (StyleColor)v; break; case "background-image": e.style.backgroundImage = (StyleBackground)v; break; default: throw new ArgumentException("Unsupported prepared property.");
            }
        }
        /// <summary>
        /// Dispose returns at once after the first call and also runs when the scope detaches or
        /// the constructor fails. It marks the binding disposed first so a pending scheduled
        /// callback or later event does nothing, restores every record, removes all callbacks and
        /// logs how many values were restored and how many newer writes were kept.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _scheduled?.Pause(); _scheduled = null;
            bool observe = WindowFrameTelemetry.Enabled && (WindowFrameTelemetry.ActiveChannels & TelemetryChannel.WindowGeometry) != 0;
            int restored = 0, preserved = 0;
            foreach (var element in _properties) foreach (var property in element.Value.Values) {
                // Counts are taken before Restore clears ownership: a value still equal to Applied
                // will be restored, while an owned value changed by others, or a suppressed one,
                // is kept.
                if (observe) { if (property.Owned && Read(property.Element, property.Name).Equals(property.Applied)) ++restored; else if (property.Suppressed || property.Owned) ++preserved; }
                Restore(property);
            }
            _properties.Clear();
            // Untrack runs for each element before _watched is cleared, since Untrack itself never
            // changes _watched.
            foreach (var element in _watched) Untrack(element);
            // Removes the trickle-down Attach from the constructor; the bubble-phase one on the
            // scope went with Untrack.
            _scope.UnregisterCallback<AttachToPanelEvent>(Attach, TrickleDown.TrickleDown);
            _watched.Clear(); _hovered.Clear(); _active.Clear(); _candidates.Clear(); _selectors.Clear();
            // Logged whether or not telemetry is observed; both counts stay 0 when it is not.
            WindowFrameTelemetry.LogOperation("DEV_BIND_RELEASED", TelemetryChannel.WindowGeometry, _definition.Namespace, "Restored", -1d, restored);
            WindowFrameTelemetry.LogOperation("DEV_BIND_NEWER_WRITES_PRESERVED", TelemetryChannel.WindowGeometry, _definition.Namespace, "Retained", -1d, preserved);
        }

        /// <summary>
        /// Ownership record for one property on one element.
        /// </summary>
        private sealed class Property {
            internal VisualElement Element;
            internal string Name;
            /// <summary>
            /// Original is the inline value to put back; Applied is what the binding last wrote and
            /// is compared to detect newer writes.
            /// </summary>
            internal object Original;
            internal object Applied;
            /// <summary>
            /// Owned means the binding's value is in place and may be restored; Suppressed means
            /// the binding stopped writing after seeing a newer write in a full pass.
            /// </summary>
            internal bool Owned;
            internal bool Suppressed;
            /// <summary>
            /// DefaultOwned, OriginalDefault and AppliedDefault play the same roles for a
            /// WindowFrame's DefaultWidth or DefaultHeight, used only for width and height.
            /// </summary>
            internal bool DefaultOwned;
            internal float OriginalDefault;
            internal float AppliedDefault;
        }
    }
}
