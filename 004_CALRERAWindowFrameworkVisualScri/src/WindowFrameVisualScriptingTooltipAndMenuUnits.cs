/*
 * Graph nodes for the framework's tooltip and context-menu overlays. Hide Tooltip and Dismiss
 * Context Menu act on whatever overlay currently exists. Show Context Menu builds a
 * ContextMenuConfig from a list of labels and shows a new menu on the controller's root element.
 * When the user picks an item, it starts a separate flow that leaves through On Selected with the
 * chosen label and index. Get Tooltip State reads the tooltip without any control flow. Each
 * command runs inside a telemetry measurement on the overlay channel and returns Exit on every
 * path.
 */
using CALRERA.WindowFramework.Telemetry;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.VisualScripting
{
    // -------------------------------------------------------------------------
    // Tooltip Unit
    // -------------------------------------------------------------------------

    /// <summary>Hides the active tooltip.</summary>
    [UnitTitle("Hide Tooltip")]
    [UnitCategory("Window Framework/Tooltips")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameTooltip))]
    public class HideTooltipUnit : Unit
    {
        [DoNotSerialize]
        public ControlInput enter { get; private set; }

        [DoNotSerialize]
        public ControlOutput exit { get; private set; }

        [DoNotSerialize]
        public ValueInput immediate { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            // Defaults to false, so an unconnected port takes the Close path rather than CloseNow.
            immediate = ValueInput<bool>("Immediate", false);
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_OVERLAY_COMMAND", TelemetryChannel.OverlayUi, GetType().Name);
            var isImmediate = flow.GetValue<bool>(immediate);
            // The tooltip is reached through the static WindowFrameController.WindowFrameTooltip,
            // not through Instance, so this node does not check whether Instance exists.
            if (WindowFrameController.WindowFrameTooltip != null)
            {
                if (isImmediate)
                {
                    WindowFrameController.WindowFrameTooltip.CloseNow();
                }
                else
                {
                    WindowFrameController.WindowFrameTooltip.Close();
                }
            }
            return exit;
        }
    }

    // -------------------------------------------------------------------------
    // Context Menu Unit
    // -------------------------------------------------------------------------

    /// <summary>Dismisses the active context menu.</summary>
    [UnitTitle("Dismiss Context Menu")]
    [UnitCategory("Window Framework/Context Menu")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameContextMenu))]
    public class DismissContextMenuUnit : Unit
    {
        [DoNotSerialize]
        public ControlInput enter { get; private set; }

        [DoNotSerialize]
        public ControlOutput exit { get; private set; }

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_OVERLAY_COMMAND", TelemetryChannel.OverlayUi, GetType().Name);
            // Both the controller and its root element must exist. Otherwise the node just passes
            // control on to Exit.
            if (WindowFrameController.Instance != null && WindowFrameController.Instance.RootElement != null)
            {
                // Q returns the first matching descendant of the root, so one call removes at most
                // one menu.
                var menu = WindowFrameController.Instance.RootElement.Q<WindowFrameContextMenu>();
                if (menu != null)
                {
                    menu.RemoveNow();
                }
            }
            return exit;
        }
    }

    // -------------------------------------------------------------------------
    // Show Context Menu Unit
    // -------------------------------------------------------------------------

    /// <summary>Shows a context menu at the specified screen position.</summary>
    [UnitTitle("Show Context Menu")]
    [UnitCategory("Window Framework/Context Menu")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameContextMenu))]
    public class ShowContextMenuUnit : Unit
    {
        [DoNotSerialize]
        public ControlInput enter { get; private set; }

        [DoNotSerialize]
        public ControlOutput exit { get; private set; }

        [DoNotSerialize]
        public ValueInput position { get; private set; }

        [DoNotSerialize]
        public ValueInput title { get; private set; }

        [DoNotSerialize]
        public ValueInput itemLabels { get; private set; }

        [DoNotSerialize]
        public ControlOutput onItemSelected { get; private set; }

        [DoNotSerialize]
        public ValueOutput selectedLabel { get; private set; }

        [DoNotSerialize]
        public ValueOutput selectedIndex { get; private set; }

        /// <summary>
        /// The last selection is kept on the node and shared by every flow that reads the outputs.
        /// It stays empty and -1 until an item is chosen, and each later choice overwrites it.
        /// </summary>
        private string _lastSelectedLabel = string.Empty;
        private int _lastSelectedIndex = -1;

        protected override void Definition()
        {
            enter = ControlInput("Enter", Execute);
            exit = ControlOutput("Exit");
            onItemSelected = ControlOutput("On Selected");

            position = ValueInput<Vector2>("Screen Position", Vector2.zero);
            title = ValueInput<string>("Title", string.Empty);
            // Defaults to null. A null list skips the loop, so the menu shows only its title and
            // no items.
            itemLabels = ValueInput<System.Collections.Generic.IList<string>>("Items", null);

            selectedLabel = ValueOutput<string>("Selected Label", flow => _lastSelectedLabel);
            selectedIndex = ValueOutput<int>("Selected Index", flow => _lastSelectedIndex);

            // Only Enter to Exit is declared, because On Selected fires later from a separate flow
            // rather than from the one that entered.
            Succession(enter, exit);
        }

        private ControlOutput Execute(Flow flow)
        {
            using var scope = WindowFrameTelemetry.Measure("GRAPH_OVERLAY_COMMAND", TelemetryChannel.OverlayUi, GetType().Name);
            var screenPos = flow.GetValue<Vector2>(position);
            var menuTitle = flow.GetValue<string>(title);
            var labels = flow.GetValue<System.Collections.Generic.IList<string>>(itemLabels);

            if (WindowFrameController.Instance != null && WindowFrameController.Instance.RootElement != null)
            {
                var config = new ContextMenuConfig
                {
                    Title = menuTitle
                };

                // The entering flow has ended by the time an item is clicked, so the reference to
                // this node's graph is taken now, while the flow still holds its stack.
                var graphReference = flow.stack.ToReference();
                if (labels != null)
                {
                    // Each label becomes one menu item, in list order, so the item at position i
                    // reports index i.
                    for (var i = 0; i < labels.Count; i++)
                    {
                        var itemText = labels[i];
                        // The copy is needed because a for loop shares one variable across
                        // iterations. Without it, every callback would read the final value: with
                        // 3 labels, every item would report index 3.
                        var index = i;
                        config.Items.Add(new ContextMenuItem(itemText, () =>
                        {
                            // The fields are set before the new flow starts, so Selected Label and
                            // Selected Index read this choice when On Selected runs.
                            _lastSelectedLabel = itemText;
                            _lastSelectedIndex = index;
                            // A fresh flow is started from the reference taken on Enter; Run
                            // disposes it when it ends.
                            var newFlow = Flow.New(graphReference);
                            newFlow.Run(onItemSelected);
                        }));
                    }
                }

                // Each Enter creates a new menu instance. Removing an existing one is the job of
                // Dismiss Context Menu.
                var menu = new WindowFrameContextMenu();
                menu.Show(screenPos, config, WindowFrameController.Instance.RootElement, null, true);
            }

            return exit;
        }
    }

    // -------------------------------------------------------------------------
    // Get Tooltip State Unit
    // -------------------------------------------------------------------------

    /// <summary>Gets information about the current tooltip state.</summary>
    [UnitTitle("Get Tooltip State")]
    [UnitCategory("Window Framework/Tooltips")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrameTooltip))]
    public class GetTooltipStateUnit : Unit
    {
        [DoNotSerialize]
        public ValueOutput isOpen { get; private set; }

        [DoNotSerialize]
        public ValueOutput targetElement { get; private set; }

        protected override void Definition()
        {
            // Reports false when no tooltip object exists, as well as when one exists but is not
            // open.
            isOpen = ValueOutput<bool>("Is Open", flow => WindowFrameController.WindowFrameTooltip != null && WindowFrameController.WindowFrameTooltip.IsOpen);
            // Yields null when no tooltip object exists. Otherwise it returns the tooltip's
            // CurrentTarget.
            targetElement = ValueOutput<VisualElement>("Target Element", flow => WindowFrameController.WindowFrameTooltip != null ? WindowFrameController.WindowFrameTooltip.CurrentTarget : null);
        }
    }
}
