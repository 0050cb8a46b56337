/*
 * Builds a demo inventory window: a ScrollView with hidden scrollers and a wrapping row layout is
 * filled with the element returned by Extensions.SlotSimulator(30), then added to the frame's
 * Content, which is aligned to the top left.
 */
using CALRERA.WindowFramework;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Demo
{
    public class InventoryWindowExample : WindowFrame
    {
        public InventoryWindowExample()
        {
            // Appending a new GUID gives every instance its own WindowId.
            WindowId = "InventoryWindowExample" + System.Guid.NewGuid().ToString();
            WindowMemoryEnabled = true;

            // Row direction with wrap lets children flow across and onto new lines.
            var inventory = new ScrollView
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                style =
                {
                    flexGrow = 1,
                    flexWrap = Wrap.Wrap,
                    flexDirection = FlexDirection.Row,
                    whiteSpace = WhiteSpace.Normal,
                    overflow = Overflow.Visible,

                }
            };
            inventory.Add(Extensions.SlotSimulator(30));
            Content.style.justifyContent = Justify.FlexStart;
            Content.style.alignContent = Align.FlexStart;
                // top alignment 
            Content.style.alignSelf = new StyleEnum<Align>(Align.FlexStart);
            Content.Add(inventory);
        }
    }
}
