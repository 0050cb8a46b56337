/*
 * Builds a fixed hotbar window with no header or footer that cannot be moved, resized or closed,
 * and that starts locked at the bottom position. Twelve elements all named "Slot" are created, and
 * the container is set as Content. They are then queried back from Content by that name, so slots
 * 0, 10 and 11 can get click handlers that send the hotbar to the back and call
 * DemoControl.Instance. Every slot gets a tooltip before ApplyTooltips runs on Content.
 */
using System.Linq;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Demo
{
    public class ToolbarWindowExample : WindowFrame
    {
        ~ToolbarWindowExample()
        {
        }
        public ToolbarWindowExample()
        {
            // This id is fixed, unlike the GUID-based id of the inventory window.
            WindowId = "ExampleToolbarWindow";
            ParentObjectId = "ExampleToolbarWindow";
            WindowMemoryEnabled = false;
            AllowClose = false;                    
            AllowResize = false;                   
            AllowMove = false;                     
            AllowLock = true;                     
            ShowFooter = false;
            ShowHeader = false;
            Locked = true;
            AllowMultipleInstances = false;
            LockedToStartPosition = true;
            StartPosition = WindowFramePosition.Bottom;  // sets positioning as Bottom at startup
            Title = "Toolbar Example with locking and positioning";

            // PickingMode.Ignore keeps the container from taking pointer events, while the slots
            // keep their default picking and so receive the clicks.
            var contentContainer = new VisualElement { pickingMode = PickingMode.Ignore }; 
            contentContainer.AddToClassList("demo-hotbar-content"); 
            for (int i = 0; i < 12; i++)
            {
                var slot = new VisualElement { name ="Slot" };
                slot.AddToClassList("demo-hotbar-slot");
                contentContainer.Add(slot);
            }
            Content = contentContainer;
            // Content is assigned first so the query searches the new container. All twelve slots
            // still share the name "Slot" here, so indices 0 to 11 follow the order in which they
            // were added.
            var givenSlots = Content.Query<VisualElement>("Slot").ToList();
            givenSlots[0].AddManipulator(new Clickable(() => { SendToBack(); DemoControl.Instance.OnDemoClicked(); })); // open the demo window
            givenSlots[0].tooltip = "T:Open the Demo Window";
            // The rename comes after the list is built, so the stored references are unaffected.
            givenSlots[0].name = "HotbarDemo";

            givenSlots[1].tooltip = "T:This is just an example";
            givenSlots[2].tooltip = "T:None of the blank buttons actually do anything";
            givenSlots[3].tooltip = "T:But this is a WindowFrame custom window";
            givenSlots[4].tooltip = "T:All hotbar styling is owned by the Demo developer extension";
            givenSlots[5].tooltip = "T:Copy automatically exports example.hotbar appearance and geometry";
            givenSlots[6].tooltip = "T:The header and footer are turned off and the window is locked";
            givenSlots[7].tooltip = "T:To simulate a typical hotbar";
            givenSlots[8].tooltip = "T:With a little work this whole thing could use drag and drop (future version)";
            givenSlots[9].tooltip = "T:And embedded configs (UserDataElementObjects coming in a future version)";

            givenSlots[10].AddManipulator(new Clickable(() => { SendToBack(); DemoControl.Instance.OnSettingsClicked(); })); // Settings
            givenSlots[10].tooltip = "T:Open the Settings Window";
            givenSlots[10].name = "HotbarSettings";

            givenSlots[11].AddManipulator(new Clickable(() => { SendToBack(); DemoControl.Instance.OnHelpClicked(); })); // Help
            givenSlots[11].tooltip = "T:Open the Help Window";
            givenSlots[11].name = "HotbarHelp";

            // This runs last, so every tooltip set above is in place.
            WindowFrameController.ApplyTooltips(Content);
        }
    }
}
