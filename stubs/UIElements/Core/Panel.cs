// Stand-in for Unity: IPanel and the runtime panel (per-frame scheduler, styles, layout, geometry events), UIDocument, PanelSettings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum ContextType { Player, Editor }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        VisualElement Pick(Vector2 point);
    }

    internal sealed class Panel : IPanel
    {
        private readonly Func<Vector2> m_Size;
        private readonly Action m_Updater;
        private readonly LayoutEngine m_Layout = new LayoutEngine();

        internal Panel(Func<Vector2> size)
        {
            m_Size = size;
            focusController = new FocusController(this);
            visualTree = new VisualElement { pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
            m_Updater = Update;
            StandInPlayerLoop.UiUpdaters.Add(m_Updater);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;
        public VisualElement Pick(Vector2 point) => StandInInput.Pick(this, point);

        internal void Dispose()
        {
            StandInPlayerLoop.UiUpdaters.Remove(m_Updater);
        }

        // One UI frame: scheduled items, custom style events, then layout and geometry events.
        internal void Update()
        {
            var all = new List<VisualElement>();
            VisualElement.Collect(visualTree, all);
            long now = ScheduledItem.Now;
            var due = all.Where(e => e.m_Items != null).SelectMany(e => e.m_Items).ToList();
            foreach (var item in due) item.Tick(this, now);

            all.Clear();
            VisualElement.Collect(visualTree, all);
            foreach (var e in all)
            {
                if (e.m_Panel != this || !e.TakeCustomStyleChange()) continue;
                using (var evt = CustomStyleResolvedEvent.GetPooled())
                {
                    e.SendEvent(evt);
                }
            }

            // Handlers of GeometryChangedEvent may change the layout again; settle a few rounds.
            for (int round = 0; round < 5; round++)
            {
                var size = m_Size();
                if (!m_Layout.Run(visualTree, size.x, size.y)) break;
                if (m_Layout.changed.Count == 0) break;
                foreach (var (element, oldRect) in m_Layout.changed.ToList())
                {
                    if (element.m_Panel != this) continue;
                    using (var evt = GeometryChangedEvent.GetPooled(oldRect, element.layout))
                    {
                        element.SendEvent(evt);
                    }
                }
            }
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    // A scheduled action; it only runs while its element is on a panel (a detached element's items wait).
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action m_Action;
        private long m_Start, m_Delay, m_Interval, m_Duration = -1, m_Began;
        private bool m_Once = true;
        private int m_Generation;
        private Func<bool> m_Until;

        internal static long Now => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            m_Action = action;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            isActive = true;
            m_Generation++;
            m_Start = m_Began = Now;
            element.m_Items ??= new List<ScheduledItem>();
            if (!element.m_Items.Contains(this)) element.m_Items.Add(this);
        }

        public void Pause()
        {
            isActive = false;
            element.m_Items?.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            Pause();
            m_Delay = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            m_Delay = delayMs;
            m_Start = Now;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            m_Interval = intervalMs;
            m_Once = false;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            m_Until = stopCondition;
            m_Once = false;
            return this;
        }

        public IVisualElementScheduledItem ForDuration(long durationMs)
        {
            m_Duration = durationMs;
            m_Once = false;
            return this;
        }

        private bool ShouldStop(long now) => (m_Until != null && m_Until()) || (m_Duration >= 0 && now - m_Began > m_Duration);

        internal void Tick(Panel panel, long now)
        {
            if (!isActive || element.m_Panel != panel) return;
            if (ShouldStop(now)) { Pause(); return; }
            if (now - m_Start < m_Delay) return;
            m_Start = now;
            m_Delay = m_Interval;
            bool once = m_Once;
            int generation = m_Generation;
            m_Action();
            // An item the action itself rescheduled stays scheduled.
            if (isActive && generation == m_Generation && (once || ShouldStop(now))) Pause();
        }
    }

    public partial class VisualElement
    {
        internal List<ScheduledItem> m_Items;
        private ElementScheduler m_Scheduler;

        public IVisualElementScheduler schedule => m_Scheduler ??= new ElementScheduler(this);

        private sealed class ElementScheduler : IVisualElementScheduler
        {
            private readonly VisualElement m_Owner;
            internal ElementScheduler(VisualElement owner) { m_Owner = owner; }
            public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(m_Owner, updateEvent);
        }
    }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        /// <summary>
        /// PanelSize below ignores the scale mode and scale, so the panel is always sized to the
        /// screen or target texture in raw pixels, unlike Unity, which scales the panel.
        /// </summary>
        public float scale { get; set; } = 1f;
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }

        // UIDocuments that share these settings share one panel.
        internal Panel panel;
        internal int documents;
    }

    public class UIDocument : MonoBehaviour
    {
        [SerializeField] private PanelSettings m_PanelSettings;
        private VisualElement m_Root;
        private Panel m_Panel;
        private Panel m_OwnPanel;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set
            {
                if (m_PanelSettings == value) return;
                bool attached = m_Panel != null;
                ReleasePanel();
                m_PanelSettings = value;
                if (attached && isActiveAndEnabled) AttachRoot();
            }
        }

        // The document root; made on first use and kept on the panel while the document is enabled.
        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    m_Root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                    m_Root.style.flexGrow = 1;
                    if (isActiveAndEnabled) AttachRoot();
                }
                return m_Root;
            }
        }

        private void AttachRoot()
        {
            if (m_Root == null || m_Panel != null) return;
            var settings = m_PanelSettings;
            if (settings != null)
            {
                if (settings.panel == null)
                {
                    settings.panel = new Panel(() => PanelSize(settings));
                    if (settings.themeStyleSheet != null) settings.panel.visualTree.styleSheets.Add(settings.themeStyleSheet);
                }
                settings.documents++;
                m_Panel = settings.panel;
            }
            else
            {
                // A document with no settings gets a private panel here, unlike Unity, where such
                // a document is not put on any panel.
                m_Panel = m_OwnPanel ??= new Panel(() => PanelSize(null));
            }
            m_Panel.visualTree.Add(m_Root);
        }

        private static Vector2 PanelSize(PanelSettings settings)
        {
            var t = settings != null ? settings.targetTexture : null;
            return t != null ? new Vector2(t.width, t.height) : new Vector2(Screen.width, Screen.height);
        }

        private void ReleasePanel()
        {
            if (m_Panel == null) return;
            m_Root?.RemoveFromHierarchy();
            var settings = m_PanelSettings;
            if (settings != null && settings.panel == m_Panel && --settings.documents <= 0)
            {
                settings.panel.Dispose();
                settings.panel = null;
                settings.documents = 0;
            }
            m_Panel = null;
        }

        private void OnEnable()
        {
            AttachRoot();
        }

        private void OnDisable()
        {
            ReleasePanel();
        }

        private void OnDestroy()
        {
            ReleasePanel();
            m_OwnPanel?.Dispose();
            m_OwnPanel = null;
        }
    }
}
