/*
 * Provides two UI Toolkit helpers. One climbs parent links to reach the topmost element of a
 * visual tree. The other builds a preview container filled with a given number of identically
 * styled placeholder boxes that flow in wrapping rows.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
namespace CALRERA.WindowFramework
{
    public static class Extensions
    {

        /// <summary>
        /// Recurses once per nesting level until it reaches an element whose parent is null. A
        /// detached element is therefore its own root. A null argument throws before any climbing
        /// starts.
        /// </summary>
        public static VisualElement GetDocumentRoot(this VisualElement ele)
        {
            if (ele == null)
            {
                throw new ArgumentNullException("ele");
            }
            if (ele.parent != null)
            {
                return GetDocumentRoot(ele.parent);
            }
            else
            {
                return ele;
            }
        }
        /// <summary>
        /// Each slot is 50 px square with a 2.5 px margin on every side, so it takes 55 px of row
        /// space. Rows wrap when that space runs out. A slotCount of zero or less skips the loop
        /// and returns an empty but still styled container.
        /// </summary>
        public static VisualElement SlotSimulator(int slotCount)
        {
            VisualElement slotSimulator = new VisualElement();
            VisualElement slot;
            for (int i = 0; i < slotCount; i++)
            {
                slot = new VisualElement();
                float margin = 2.5f;
                slot.name = "Slot";
                slot.style.width = 50;
                slot.style.height = 50;
                slot.style.backgroundColor = new StyleColor(Color.gray);
                slot.style.marginLeft = margin;
                slot.style.marginRight = margin;
                slot.style.marginTop = margin;
                slot.style.marginBottom = margin;
                slot.style.borderTopColor = new StyleColor(Color.white);
                slot.style.borderTopWidth = 1f;
                slot.style.borderBottomColor = new StyleColor(Color.white);
                slot.style.borderBottomWidth = 1f;
                slot.style.borderLeftColor = new StyleColor(Color.white);
                slot.style.borderLeftWidth = 1f;
                slot.style.borderRightColor = new StyleColor(Color.white);
                slot.style.borderRightWidth = 1f;
                slot.style.borderTopLeftRadius = 5f;
                slot.style.borderTopRightRadius = 5f;
                slot.style.borderBottomLeftRadius = 5f;
                slot.style.borderBottomRightRadius = 5f;
                // Slots receive pointer events by position. The container set to Ignore below does
                // not capture pointer events over the gaps between slots.
                slot.pickingMode = PickingMode.Position;
               
                slotSimulator.Add(slot);
            }
            slotSimulator.style.flexDirection = FlexDirection.Row;
            slotSimulator.style.flexWrap = Wrap.Wrap;
            slotSimulator.style.justifyContent = Justify.FlexStart;
            slotSimulator.style.alignContent = Align.Center;
            slotSimulator.style.paddingTop = 5;
            slotSimulator.style.paddingBottom = 5;
            slotSimulator.style.paddingLeft = 5;
            slotSimulator.style.paddingRight = 5;
            slotSimulator.pickingMode = PickingMode.Ignore;
            return slotSimulator;
        }
        
    }
}
