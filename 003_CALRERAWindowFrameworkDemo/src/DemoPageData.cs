using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Demo
{
    /// <summary>
    /// The pages of the UXML based help window, in menu order.
    /// </summary>
    [CreateAssetMenu(fileName = "DemoPageData", menuName = "CALRERA/Window Framework/Demo Page Data")]
    public class DemoPageData : ScriptableObject
    {
        public List<DemoPage> pages = new List<DemoPage>();

        [Serializable]
        public class DemoPage
        {
            public string menuText;
            public VisualTreeAsset page;
        }
    }
}
