using System;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework
{
    /// <summary>
    /// A modular card element that can be placed anywhere in a document:
    /// inside a WindowTab, a wizard step, a different window, or nested inside another
    /// CardElement. Provides a title header with an optional close (X) button and a
    /// scrollable body for child content.
    /// </summary>
    [UxmlElement]
    public partial class CardElement : VisualElement
    {
        public VisualElement Header { get; }
        public Label TitleLabel { get; }
        public Button CloseButton { get; }
        public ScrollView ScrollView { get; }
        public VisualElement Body => ScrollView.contentContainer;
        public VisualElement Footer { get; }
        /// <summary>
        /// Add() calls and UXML children land in the scroll body, so the header and footer must be
        /// added through hierarchy instead.
        /// </summary>
        public override VisualElement contentContainer => Body;

        /// <summary>
        /// Fires when the card is dismissed (X button or RequestDismiss() while
        /// AllowDismiss is true). Cards have no mechanism to remove themselves from
        /// their parent, so the consumer or parent decides what happens here.
        /// </summary>
        public event Action<CardElement> DismissRequested;

        [UxmlAttribute]
        public string Title
        {
            get => TitleLabel.text;
            set => TitleLabel.text = value;
        }

        [UxmlAttribute]
        public bool ShowHeader
        {
            // Visibility is only a class toggle, so hiding depends on a stylesheet that styles
            // wfw-card-hidden.
            get => !Header.ClassListContains("wfw-card-hidden");
            set => Header.EnableInClassList("wfw-card-hidden", !value);
        }

        [UxmlAttribute]
        public bool ShowFooter
        {
            get => !Footer.ClassListContains("wfw-card-hidden");
            set => Footer.EnableInClassList("wfw-card-hidden", !value);
        }

        /// <summary>
        /// When false, RequestDismiss() (and with it the X button) is a no-op.
        /// Defaults to <c>true</c>.
        /// </summary>
        [UxmlAttribute]
        public bool AllowDismiss { get; set; } = true;

        /// <summary>
        /// When false, the close (X) button is hidden. DismissRequested is unaffected
        /// and still guarded only by AllowDismiss. Defaults to <c>true</c>.
        /// </summary>
        [UxmlAttribute]
        public bool ShowCloseButton
        {
            get => !CloseButton.ClassListContains("wfw-card-hidden");
            set => CloseButton.EnableInClassList("wfw-card-hidden", !value);
        }

        /// <summary>
        /// Whether a click outside this card counts as a dismiss gesture.
        /// Defaults to <c>true</c>.
        /// </summary>
        [UxmlAttribute]
        public bool AllowOutsideDismiss { get; set; } = true;

        public CardElement()
        {
            AddToClassList("wfw-modal-dialog");
            AddToClassList("wfw-card");

            Header = new VisualElement { name = "CardHeader" };
            Header.AddToClassList("wfw-modal-header");

            // Rich text is off, so tags in a title are shown literally.
            TitleLabel = new Label { name = "CardTitle", enableRichText = false };
            TitleLabel.AddToClassList("wfw-modal-title");

            CloseButton = new Button(RequestDismiss) { name = "CardCloseButton", text = "\u00D7", tooltip = "Close this card" };
            CloseButton.AddToClassList("wfw-modal-close");

            Header.Add(TitleLabel);
            Header.Add(CloseButton);

            ScrollView = new ScrollView(ScrollViewMode.Vertical) { name = "CardScrollView" };
            ScrollView.AddToClassList("wfw-modal-body");

            Footer = new VisualElement { name = "CardFooter" };
            Footer.AddToClassList("wfw-modal-footer");

            hierarchy.Add(Header);
            hierarchy.Add(ScrollView);
            hierarchy.Add(Footer);

            // The footer starts hidden and has to be shown explicitly.
            ShowFooter = false;

            RegisterCallback<AttachToPanelEvent>(evt =>
            {
                // Only this card's own attach is logged, never one raised by another element.
                if (evt.target != this) return;
                WindowFrameTelemetry.LogOperation("CARD_ATTACHED", TelemetryChannel.WindowGeometry, nameof(CardElement), "Completed");
            });
            RegisterCallback<DetachFromPanelEvent>(evt =>
            {
                if (evt.target != this) return;
                WindowFrameTelemetry.LogOperation("CARD_DETACHED", TelemetryChannel.WindowGeometry, nameof(CardElement), "Completed");
            });
        }

        /// <summary>
        /// Fire a dismiss request (the X button). No-op when AllowDismiss is false.
        /// </summary>
        public void RequestDismiss()
        {
            // The request is logged even when it is rejected. If AllowDismiss is false the outcome
            // is RejectedRequired, if nobody subscribes it is NoOwner, and otherwise it is
            // Requested.
            WindowFrameTelemetry.LogOperation("CARD_DISMISS_REQUEST", TelemetryChannel.WindowGeometry, nameof(CardElement),
                !AllowDismiss ? "RejectedRequired" : DismissRequested == null ? "NoOwner" : "Requested");
            // The card never detaches itself, so removing it is left to whoever handles
            // DismissRequested.
            if (AllowDismiss)
            {
                DismissRequested?.Invoke(this);
            }
        }
    }
}
