/*
 * Runs a fullscreen, fixed window that shows a queue of dialog cards, each wrapped in a slot
 * inside one viewport. Cards keep insertion order, and the first one not closing is the active
 * card. LayoutCards places the first entry mid-height, never above the top padding, and stacks
 * later slots beneath it by translate. Removal has two phases: RemoveCard marks an entry closing
 * and fades it, then FinishRemoval detaches it and relayouts, or closes the window once the queue
 * is empty. A 16 ms job dims cards near the viewport bottom.
 */
namespace CALRERA.WindowFramework
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using CALRERA.WindowFramework.Telemetry;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// Fullscreen modal surface that stacks dialog cards along the window's vertical axis
    /// and closes itself once the last card has been removed.
    /// </summary>
    public class WindowModal : WindowFrame
    {
        /// <summary>
        /// These are read on every custom style resolution. A missing or unparsable value falls
        /// back to the same defaults as the field initializers below.
        /// </summary>
        private static readonly CustomStyleProperty<float> Motion = new("--wfw-modal-motion-ms");
        private static readonly CustomStyleProperty<float> Spacing = new("--wfw-modal-card-gap");
        private static readonly CustomStyleProperty<float> FadeZone = new("--wfw-modal-bottom-fade");

        /// <summary>
        /// Closing is set once removal begins and is never cleared. Height caches the last positive
        /// measured height, so closing or unmeasured cards still reserve space in the stack. Fade
        /// starts at -1 so the first fade pass always writes an opacity.
        /// </summary>
        private sealed class CardEntry
        {
            internal CardElement Card;
            internal VisualElement Slot;
            internal VisualElement InitialFocus;
            internal bool Closing;
            internal float Height;
            internal float Fade = -1f;
        }

        private readonly VisualElement _viewport;
        private readonly List<CardEntry> _cards = new();
        private IVisualElementScheduledItem _fadeUpdate;
        private float _motionMs = 560f;
        private float _spacing = 16f;
        private float _fadeZone = 120f;
        private bool _clearing;
        private readonly CardElement _defaultCard;

        /// <summary>
        /// Returns the oldest card that is still open, or null when the queue is empty or every
        /// card in it is closing.
        /// </summary>
        public CardElement ActiveCard
        {
            get
            {
                foreach (CardEntry entry in _cards)
                {
                    if (!entry.Closing)
                    {
                        return entry.Card;
                    }
                }

                return null;
            }
        }

        public int CardCount => _cards.Count;

        /// <summary>
        /// These members always address the card built in the constructor, even after AddCard has
        /// dropped it from the queue as an empty placeholder.
        /// </summary>
        public VisualElement ModalDialog => _defaultCard;
        public VisualElement ModalHeader => _defaultCard.Header;
        public Label ModalTitleLabel => _defaultCard.TitleLabel;
        public Button ModalCloseButton => _defaultCard.CloseButton;
        public ScrollView ModalScrollView => _defaultCard.ScrollView;
        public VisualElement ModalBody => _defaultCard.Body;
        public VisualElement ModalFooter => _defaultCard.Footer;

        public string ModalTitle
        {
            get => _defaultCard.Title;
            set => _defaultCard.Title = value;
        }

        public bool ShowModalHeader
        {
            get => _defaultCard.ShowHeader;
            set => _defaultCard.ShowHeader = value;
        }

        public bool ShowModalFooter
        {
            get => _defaultCard.ShowFooter;
            set => _defaultCard.ShowFooter = value;
        }

        public bool ShowModalCloseButton
        {
            get => _defaultCard.ShowCloseButton;
            set => _defaultCard.ShowCloseButton = value;
        }

        public bool AllowClickOutsideToClose
        {
            get => _defaultCard.AllowOutsideDismiss;
            set => _defaultCard.AllowOutsideDismiss = value;
        }

        public WindowModal()
        {
            name = "WindowModal";
            ShowHeader = false;
            ShowFooter = false;
            AllowResize = false;
            AllowMove = false;
            AllowLock = false;
            WindowMemoryEnabled = false;
            AllowMultipleInstances = true;
            LockedToStartPosition = true;
            Fullscreen = true;
            LockedFullscreen = true;
            AllowTabDocking = false;
            AllowFullscreen = false;
            AddToClassList("wfw-modal-surface");

            _viewport = new VisualElement { name = "ModalCardViewport" };
            _viewport.AddToClassList("wfw-modal-card-viewport");
            Content = _viewport;
            // The queue is empty during this call, so the placeholder check does not apply here. A
            // later AddCard replaces this card if it still has no body children and no title.
            _defaultCard = new CardElement { name = "ModalDialog" };
            AddCard(_defaultCard);

            // PointerDownEvent bubbles, so presses from children also reach OnBackdrop, which then
            // ignores any press inside a card.
            RegisterCallback<PointerDownEvent>(OnBackdrop);
            _viewport.RegisterCallback<GeometryChangedEvent>(_ => LayoutCards());
            RegisterCallback<CustomStyleResolvedEvent>(evt =>
            {
                ApplyQueuePresentation(
                    CustomStyleNumber(evt, Motion, 560f),
                    CustomStyleNumber(evt, Spacing, 16f),
                    CustomStyleNumber(evt, FadeZone, 120f));
                Theming.PlayerThemeScopeBinding.RefreshControl(this);
            });
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // The fade job runs every 16 ms only while the window is attached. The deferred
                // layout call runs on a later scheduler tick, because LayoutCards does nothing
                // while the viewport's resolved height is NaN or zero.
                _fadeUpdate = schedule.Execute(UpdateBottomFade).Every(16);
                schedule.Execute(LayoutCards);
            });
            RegisterCallback<DetachFromPanelEvent>(evt =>
            {
                if (evt.target == this)
                {
                    _fadeUpdate?.Pause();
                    _fadeUpdate = null;
                }
            });
        }

        internal (float MotionMilliseconds, float CardGap, float BottomFade) QueuePresentation => (_motionMs, _spacing, _fadeZone);

        /// <summary>
        /// Inputs are clamped: motion to 0–10000 ms, gap to 0–128 px and fade zone to 1–4096 px, so
        /// 20000, -5 and 0 become 10000, 0 and 1. The minimum of 1 keeps UpdateBottomFade from
        /// dividing by zero. Every slot, closing ones included, takes the new duration.
        /// </summary>
        internal void ApplyQueuePresentation(float motion, float spacing, float fade)
        {
            _motionMs = Mathf.Clamp(motion, 0f, 10000f);
            _spacing = Mathf.Clamp(spacing, 0f, 128f);
            _fadeZone = Mathf.Clamp(fade, 1f, 4096f);
            foreach (CardEntry entry in _cards)
            {
                entry.Slot.style.transitionDuration =
                    new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(_motionMs, TimeUnit.Millisecond) });
            }

            LayoutCards();
        }

        public void AddCard(CardElement card, VisualElement initialFocus = null)
        {
            WindowFrameTelemetry.LogOperation(
                "MODAL_CARD_ADD_REQUEST",
                TelemetryChannel.WindowGeometry,
                nameof(WindowModal),
                "Requested",
                count: _cards.Count);
            // Requires a non-null card with no parent. The initial focus must be the card itself
            // or one of its descendants.
            if (card == null)
            {
                throw new ArgumentNullException(nameof(card));
            }

            if (card.parent != null)
            {
                throw new InvalidOperationException("Add a detached CardElement.");
            }

            if (initialFocus != null && initialFocus != card && !card.Contains(initialFocus))
            {
                throw new ArgumentException("Initial focus must belong to the card.");
            }

            // An untouched default card is dropped without a fade so it never shows beside a real
            // card.
            if (_cards.Count == 1 && _cards[0].Card == _defaultCard && card != _defaultCard &&
                _defaultCard.Body.childCount == 0 && string.IsNullOrEmpty(_defaultCard.Title))
            {
                RemoveImmediately(_cards[0]);
            }

            VisualElement slot = new() { name = "ModalCardSlot" };
            slot.AddToClassList("wfw-modal-card-slot");
            CardEntry entry = new() { Card = card, Slot = slot, InitialFocus = initialFocus };
            // Appending puts the new card at the bottom of the stack, so the active card stays the
            // oldest open one.
            _cards.Add(entry);
            slot.Add(card);
            _viewport.Add(slot);

            slot.style.transitionDuration =
                new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(_motionMs, TimeUnit.Millisecond) });
            // A dismiss request from the card takes the same fading path as RemoveCard.
            // RemoveImmediately undoes both subscriptions.
            card.DismissRequested += OnDismissRequested;
            card.RegisterCallback<GeometryChangedEvent>(OnCardGeometry);
            slot.RegisterCallback<CustomStyleResolvedEvent>(_ => LayoutCards());
            // The immediate layout uses the sizes known now. The scheduled one runs later, after
            // the new card may have been measured.
            LayoutCards();
            schedule.Execute(LayoutCards);
        }

        private void OnCardGeometry(GeometryChangedEvent evt)
        {
            if (evt.target is CardElement)
            {
                LayoutCards();
            }
        }

        private void OnDismissRequested(CardElement card)
        {
            RemoveCard(card);
        }

        public bool RemoveCard(CardElement card)
        {
            // A card that is not queued, or is already closing, returns false and changes nothing,
            // so a repeated dismiss has no effect.
            CardEntry entry = _cards.Find(item => item.Card == card);
            if (entry == null || entry.Closing)
            {
                WindowFrameTelemetry.LogOperation(
                    "MODAL_CARD_REMOVE",
                    TelemetryChannel.WindowGeometry,
                    nameof(WindowModal),
                    entry == null ? "NotQueued" : "AlreadyClosing",
                    count: _cards.Count);
                return false;
            }

            double transitionStarted = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogOperation(
                "MODAL_CARD_TRANSITION_BEGIN",
                TelemetryChannel.WindowGeometry,
                nameof(WindowModal),
                "Closing",
                count: _cards.Count);
            // The closing slot keeps its translate, and LayoutCards still adds its cached height,
            // so later cards only move up after FinishRemoval.
            entry.Closing = true;
            entry.Slot.style.opacity = 0f;
            entry.Slot.AddToClassList("wfw-modal-card-closing");
            LayoutCards();

            // TransitionEndEvent arrives per property and from children. Only the slot's own fade
            // to near zero completes removal, and only that event unregisters the handler.
            EventCallback<TransitionEndEvent> onFadeEnd = null;
            entry.Slot.RegisterCallback(onFadeEnd = evt =>
            {
                if (evt.target == entry.Slot &&
                    entry.Slot.resolvedStyle.opacity <= 0.01f &&
                    _cards.Contains(entry))
                {
                    entry.Slot.UnregisterCallback(onFadeEnd);
                    WindowFrameTelemetry.LogOperation(
                        "MODAL_CARD_TRANSITION_END",
                        TelemetryChannel.WindowGeometry,
                        nameof(WindowModal),
                        "TransitionCompleted",
                        transitionStarted);
                    FinishRemoval(entry);
                }
            });

            // This timer is a fallback that fires after the motion time plus 34 ms, which is 594
            // ms with the 560 ms default. Whichever path runs first removes the entry; the other
            // finds it gone and returns.
            entry.Slot.schedule.Execute(() =>
            {
                if (!_cards.Contains(entry))
                {
                    return;
                }

                WindowFrameTelemetry.LogOperation(
                    "MODAL_CARD_TRANSITION_END",
                    TelemetryChannel.WindowGeometry,
                    nameof(WindowModal),
                    "FallbackCompleted",
                    transitionStarted);
                FinishRemoval(entry);
            }).ExecuteLater((long)_motionMs + 34);
            return true;
        }

        public void CloseActiveCard()
        {
            if (ActiveCard != null)
            {
                RemoveCard(ActiveCard);
            }
        }

        public void ClearCards()
        {
            // The flag blocks re-entry while the loop runs. The loop iterates a copy because
            // RemoveImmediately edits the list. Cards go without a fade, and the window closes
            // even if the queue was already empty.
            if (_clearing)
            {
                return;
            }

            WindowFrameTelemetry.LogOperation(
                "MODAL_CARDS_CLEAR",
                TelemetryChannel.WindowGeometry,
                nameof(WindowModal),
                "Completed",
                count: _cards.Count);
            _clearing = true;
            foreach (CardEntry entry in _cards.ToArray())
            {
                RemoveImmediately(entry);
            }

            _clearing = false;
            CloseWindow(true);
        }

        private void FinishRemoval(CardEntry entry)
        {
            // Both the transition handler and the timer can call this; the membership check turns
            // the second call into a no-op.
            if (!_cards.Contains(entry))
            {
                return;
            }

            RemoveImmediately(entry);
            WindowFrameTelemetry.LogOperation(
                "MODAL_CARD_REMOVED",
                TelemetryChannel.WindowGeometry,
                nameof(WindowModal),
                "Completed",
                count: _cards.Count);
            if (_cards.Count == 0)
            {
                CloseWindow(true);
                return;
            }

            // With cards remaining, the stack is laid out again so later slots move up into the
            // freed space, then focus moves to the new active card.
            LayoutCards();
            FocusActiveCard();
        }

        /// <summary>
        /// Drops an entry from the list and the tree and undoes its subscriptions, with no fade,
        /// relayout or close; the caller decides what follows.
        /// </summary>
        private void RemoveImmediately(CardEntry entry)
        {
            _cards.Remove(entry);
            entry.Card.DismissRequested -= OnDismissRequested;
            entry.Card.UnregisterCallback<GeometryChangedEvent>(OnCardGeometry);
            entry.Card.RemoveFromHierarchy();
            entry.Slot.RemoveFromHierarchy();
        }

        internal bool AllowsCardInteraction(VisualElement target)
        {
            foreach (CardEntry entry in _cards)
            {
                if (entry.Closing)
                {
                    continue;
                }

                // A close button of any open card is interactive only while that card allows
                // dismissal and shows the button.
                if (target == entry.Card.CloseButton || entry.Card.CloseButton.Contains(target))
                {
                    return entry.Card.AllowDismiss && entry.Card.ShowCloseButton;
                }

                // The active card's content is interactive only when no earlier card is still
                // closing and its top sits within 2 px of its resting place. That place is the
                // larger of the top padding and half of (viewport height minus card height). For
                // example, an 800 px viewport, 300 px card and 20 px padding give 250 px.
                if (entry.Card == ActiveCard && (target == entry.Card || entry.Card.Contains(target)))
                {
                    float position = Mathf.Max(
                        _viewport.resolvedStyle.paddingTop,
                        (_viewport.resolvedStyle.height - entry.Height) * 0.5f);
                    bool hasClosingCard = _cards.Exists(item =>
                        item.Closing && _cards.IndexOf(item) < _cards.IndexOf(entry));
                    return !hasClosingCard && Mathf.Abs(
                        entry.Card.worldBound.yMin - (_viewport.worldBound.yMin + position)) < 2f;
                }
            }

            // Otherwise only the window, its viewport or its content pass, so anything inside a
            // queued, non-active card is refused.
            return target == this || target == _viewport || target == Content;
        }

        internal void FocusActiveCard()
        {
            CardEntry entry = _cards.Find(item => !item.Closing);
            if (entry == null || entry.Card.panel == null)
            {
                return;
            }

            // The stored initial focus is used when it is enabled and interactive. Otherwise focus
            // goes to the first focusable, enabled, displayed and interactive element in query
            // order; if none qualifies, focus stays where it was.
            if (entry.InitialFocus != null &&
                entry.InitialFocus.enabledInHierarchy &&
                AllowsCardInteraction(entry.InitialFocus))
            {
                entry.InitialFocus.Focus();
                return;
            }

            VisualElement first = entry.Card.Query<VisualElement>()
                .ToList()
                .Find(item => item.focusable &&
                              item.enabledInHierarchy &&
                              item.resolvedStyle.display != DisplayStyle.None &&
                              AllowsCardInteraction(item));
            first?.Focus();
        }

        private void LayoutCards()
        {
            float height = _viewport.resolvedStyle.height;
            if (float.IsNaN(height) || height <= 0f)
            {
                return;
            }

            float padding = _viewport.resolvedStyle.paddingTop;
            foreach (CardEntry entry in _cards)
            {
                // Each slot fills the viewport minus the top padding taken twice. Cached heights
                // are refreshed only for open cards that have already been measured.
                entry.Slot.style.height = Mathf.Max(0f, height - padding * 2f);
                if (!entry.Closing && entry.Card.layout.height > 0f)
                {
                    entry.Height = entry.Card.layout.height;
                }
            }

            // The stack is anchored on the first entry even while it is closing, so a fading top
            // card holds the others in place.
            CardEntry active = _cards.Count > 0 ? _cards[0] : null;
            if (active == null)
            {
                return;
            }

            // For example, take an 800 px viewport, 20 px padding, a 16 px gap and cards of 300
            // and 200 px. The first slot goes to max(20, 250) = 250 and the second to 250 + 300 +
            // 16 = 566. Closing slots keep their translate but still advance y.
            float y = Mathf.Max(padding, (height - active.Height) * 0.5f);
            foreach (CardEntry entry in _cards)
            {
                if (!entry.Closing)
                {
                    entry.Slot.style.translate = new Translate(0f, y);
                }

                y += entry.Height + _spacing;
            }

            UpdateBottomFade();
        }

        private void UpdateBottomFade()
        {
            if (panel == null)
            {
                return;
            }

            float viewportBottom = _viewport.worldBound.yMax;
            foreach (CardEntry entry in _cards)
            {
                // Closing cards are skipped so the zero opacity set by RemoveCard is not
                // overwritten.
                if (entry.Closing)
                {
                    continue;
                }

                // Opacity follows a smooth step of the distance from the card's top to the
                // viewport bottom over the fade zone. With a 120 px zone, a top 60 px above the
                // bottom gives 0.5, a top at or below the bottom gives 0, and 120 px or more above
                // gives 1.
                float fade = Mathf.SmoothStep(
                    0f,
                    1f,
                    Mathf.Clamp01((viewportBottom - entry.Card.worldBound.yMin) / _fadeZone));
                if (entry.Card == ActiveCard)
                {
                    fade = 1f;
                }

                // Opacity is written only when it changed by 0.005 or more, so the 16 ms job does
                // not restyle slots that stay the same.
                if (!(Mathf.Abs(fade - entry.Fade) < 0.005f))
                {
                    entry.Fade = fade;
                    entry.Slot.style.opacity = fade;
                }
            }
        }

        private void OnBackdrop(PointerDownEvent evt)
        {
            // Only primary-button presses on a visible window count, and a press inside any card's
            // bounds, queued cards included, is left alone.
            if (evt.button != 0 || !visible)
            {
                return;
            }

            foreach (CardEntry entry in _cards)
            {
                if (entry.Card.worldBound.Contains(evt.position))
                {
                    return;
                }
            }

            // A press outside every card is stopped, even when the active card does not allow
            // outside dismissal.
            evt.StopPropagation();
            if (ActiveCard != null && ActiveCard.AllowOutsideDismiss)
            {
                ActiveCard.RequestDismiss();
            }
        }

        private static float CustomStyleNumber(
            CustomStyleResolvedEvent evt,
            CustomStyleProperty<float> property,
            float fallback)
        {
            // A float value is used first. Failing that, the value is read as a string, trimmed,
            // stripped of a trailing lower-case px and parsed with the invariant culture. So
            // "24px" gives 24, while "2em" or "24PX" fall back. NaN and infinity are refused at
            // both steps.
            if (evt.customStyle.TryGetValue(property, out float value) &&
                !float.IsNaN(value) && !float.IsInfinity(value))
            {
                return value;
            }

            if (evt.customStyle.TryGetValue(new CustomStyleProperty<string>(property.name), out string raw))
            {
                raw = raw.Trim();
                if (raw.EndsWith("px", StringComparison.Ordinal))
                {
                    raw = raw.Substring(0, raw.Length - 2);
                }

                if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                    !float.IsNaN(value) && !float.IsInfinity(value))
                {
                    return value;
                }
            }

            return fallback;
        }
    }
}
