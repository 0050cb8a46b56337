/*
 * Exercises the controller's modal handling. The tests check that a shown modal window sits above
 * every other window behind a full-screen backdrop, keeps focus inside and returns focus when it
 * closes. Later requests wait in a queue and can be cancelled. A backdrop press dismisses only
 * where the request or card allows it. The demo's queue and large-form examples are driven through
 * the Modals page, and Input.Wait calls let opens and closes finish before each check.
 */
using System;
using System.Linq;
using CALRERA.WindowFramework;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class ModalTests : SceneTest
    {
        private WindowFrameController Controller => Scene.Controller;

        /// <summary>
        /// Builds a centred 300x200 window with two buttons and hands them back through the out
        /// parameters, so tests can check focus order.
        /// </summary>
        private static WindowFrame Dialog(out Button first, out Button second)
        {
            var window = new WindowFrame { Title = "Dialog", DefaultWidth = 300, DefaultHeight = 200, StartPosition = WindowFramePosition.Center };
            window.Content.Add(first = new Button { text = "One" });
            window.Content.Add(second = new Button { text = "Two" });
            return window;
        }

        /// <summary>
        /// Element that currently has focus in the panel, or null if focus is not on a
        /// VisualElement.
        /// </summary>
        private VisualElement Focused => Scene.Panel.focusController.focusedElement as VisualElement;

        /// <summary>
        /// Presses and releases button 0 at (5, 5), a point that the centred dialogs do not cover
        /// but the full-screen backdrop does.
        /// </summary>
        private void PressOutside() { Input.Press(new Vector2(5, 5), 0); Input.Release(0); }

        private void OpenModalsPage()
        {
            Run("click HotbarHelp", "wait 0.2");
            // Zero-based index 2 is the third menu row, the Modals page, which the command tests
            // reach with @3.
            Input.Click(Scene.Root.Query(className: "help-menu-item").AtIndex(2), 0);
            Input.Wait(0.1f);
        }

        [Fact]
        public void ModalWindowIsOnTopBlocksOutsideInputTrapsFocusAndGivesFocusBack()
        {
            Start();
            OpenModalsPage();
            var outside = Find("ShowModalQueueExample");
            // Focus is placed outside before the modal opens, so the test can later check that
            // focus comes back here.
            outside.Focus();
            var window = Dialog(out var one, out var two);
            // The second argument names the element that gets focus when the modal opens.
            Controller.ShowModal(window, one);
            Input.Wait(0.1f);

            var backdrop = Find("WindowFrameModalBackdrop");
            var root = Scene.Root;
            // The backdrop must sit directly below the modal in the root's children, and no other
            // window may come after the modal.
            Assert.Equal(root.IndexOf(backdrop) + 1, root.IndexOf(window));
            Assert.True(root.Children().Where(c => c is WindowFrame).All(w => root.IndexOf(w) <= root.IndexOf(window)));
            // The backdrop covers the whole 1920x1080 screen that teardown restores between tests.
            Assert.Equal(new Rect(0, 0, 1920, 1080), backdrop.worldBound);
            Assert.Same(window, Controller.ActiveModalWindow);
            Assert.Same(one, Focused);

            Run("key Tab");
            Assert.Same(two, Focused);
            // Six more Tab presses must keep focus inside the window, so tabbing cycles within the
            // modal.
            for (int i = 0; i < 6; i++) { Run("key Tab"); Assert.True(window.Contains(Focused)); }

            // Pointer and focus outside the modal do not reach the window below.
            Input.Click(outside, 0);
            outside.Focus();
            Assert.True(window.Contains(Focused));
            // The click on the outside button did not open the queue example's WindowModal.
            Assert.Null(Scene.Root.Q<WindowModal>());

            Controller.CloseActiveModal();
            Input.Wait(0.1f);
            Assert.Null(window.panel);
            Assert.Null(Scene.Root.Q("WindowFrameModalBackdrop"));
            // After the modal closes, focus is back on the outside button, and the same click now
            // opens the queue example.
            Assert.Same(outside, Focused);
            Input.Click(outside, 0);
            Assert.NotNull(Scene.Root.Q<WindowModal>());
        }

        [Fact]
        public void SecondModalWaitsInTheQueueAndBackdropDismissIsPerRequest()
        {
            Start();
            var first = Dialog(out _, out _);
            var second = Dialog(out _, out _);
            var third = Dialog(out _, out _);
            Controller.ShowModal(first, dismissOnBackdrop: true);
            Controller.ShowModal(second);
            Controller.ShowModal(third);
            // Showing a window that is already queued throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Controller.ShowModal(second));
            // Cancelling returns true only while the request is still pending; the second call
            // finds nothing to cancel.
            Assert.True(Controller.CancelPendingModal(third));
            Assert.False(Controller.CancelPendingModal(third));
            Input.Wait(0.1f);
            Assert.Same(first, Controller.ActiveModalWindow);
            // While first is active, the queued second window is not attached to any panel.
            Assert.Null(second.panel);

            PressOutside();
            Input.Wait(0.1f);
            Assert.Null(first.panel);
            Assert.Same(second, Controller.ActiveModalWindow);
            // The queue moves on to the next modal with a single backdrop, not one backdrop per
            // modal.
            Assert.Single(Scene.Root.Query("WindowFrameModalBackdrop").ToList());

            // Only the first request allowed backdrop dismissal, so this press leaves second open.
            PressOutside();
            Input.Wait(0.1f);
            Assert.Same(second, Controller.ActiveModalWindow);

            // Closing all modals closes the active one and clears the queue. Third, already
            // cancelled, stays detached.
            Controller.CloseAllModals();
            Input.Wait(0.1f);
            Assert.Null(second.panel);
            Assert.Null(third.panel);
            Assert.Null(Controller.ActiveModalWindow);
            Assert.Null(Scene.Root.Q("WindowFrameModalBackdrop"));

            // The only queued request cancelled after the modal before it closed ends the run.
            var fourth = Dialog(out _, out _);
            var fifth = Dialog(out _, out _);
            Controller.ShowModal(fourth);
            Controller.ShowModal(fifth);
            Input.Wait(0.1f);
            Controller.CloseActiveModal();
            Assert.True(Controller.CancelPendingModal(fifth));
            Input.Wait(0.1f);
            Assert.Null(Scene.Root.Q("WindowFrameModalBackdrop"));
            Run("click HotbarHelp", "wait 0.2");
            // The help window still opens after this sequence, so no leftover modal blocks input.
            Assert.NotNull(Window<CALRERA.WindowFramework.Demo.UXMLBasedDemoWindow>());
        }

        [Fact]
        public void QueueExampleStacksSixCardsContinueRemovesOwnCardCancelClosesAll()
        {
            Start();
            OpenModalsPage();
            Run("click ShowModalQueueExample", "wait 0.1");
            var modal = Assert.Single(Scene.Root.Query<WindowModal>().ToList());
            var cards = modal.Query<CardElement>().ToList();
            Assert.Equal(new[] { "Welcome", "Reminder", "Custom form", "Small announcement", "Another reminder", "Last message" }, cards.Select(c => c.Title));
            // Each card's top is at or below the previous card's bottom, so the six cards stack
            // without overlap.
            for (int i = 1; i < cards.Count; i++) Assert.True(cards[i].worldBound.yMin >= cards[i - 1].worldBound.yMax);
            var top = cards[0].worldBound.yMin;

            // The first footer button fades the card's parent to opacity 0 at once without moving
            // it. After 0.3 s the card is removed, and the next card becomes active within 10
            // units of the old top.
            Input.Click(cards[0].Footer.Q<Button>(), 0);
            Assert.Equal(0f, cards[0].parent.resolvedStyle.opacity);
            Assert.Equal(top, cards[0].worldBound.yMin);
            Input.Wait(0.3f);
            Assert.Null(cards[0].panel);
            Assert.Same(cards[1], Controller.ActiveModalCard);
            Assert.Equal(5, modal.CardCount);
            Assert.True(cards[1].worldBound.yMin < top + 10);

            // The second footer button of a card closes the whole modal, including the cards still
            // queued in it.
            Input.Click(cards[1].Footer.Query<Button>().AtIndex(1), 0);
            Input.Wait(0.1f);
            Assert.Null(modal.panel);
            Assert.Null(Controller.ActiveModalWindow);
        }

        [Fact]
        public void LargeExampleScrollsAndOnlyItsOwnButtonClosesIt()
        {
            Start();
            OpenModalsPage();
            Run("click ShowLargeModalExample", "wait 0.1");
            var card = Controller.ActiveModalCard;
            // The form's content is taller than its scroll view, so it must scroll, and its close
            // button is hidden.
            Assert.True(card.ScrollView.contentContainer.layout.height > card.ScrollView.layout.height);
            Assert.Equal(DisplayStyle.None, card.CloseButton.resolvedStyle.display);

            // Neither a backdrop press nor Escape dismisses this card.
            PressOutside();
            Run("key Escape", "wait 0.3");
            Assert.Same(card, Controller.ActiveModalCard);

            // Only the card's own footer button closes it.
            Input.Click(card.Footer.Q<Button>(), 0);
            Input.Wait(0.3f);
            Assert.Null(Controller.ActiveModalWindow);
        }

        /// <summary>
        /// Runs once with outside dismissal allowed and once without. The card is removed by a
        /// backdrop press only when it is allowed.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BackdropPressDismissesACardOnlyWhenAllowed(bool allow)
        {
            Start();
            var card = new CardElement { Title = "Note", AllowOutsideDismiss = allow };
            Controller.ShowModal(card);
            Input.Wait(0.1f);
            PressOutside();
            Input.Wait(0.3f);
            Assert.Equal(allow, card.panel == null);
            Assert.Equal(allow, Controller.ActiveModalWindow == null);
        }
    }
}
