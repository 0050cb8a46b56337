// Stand-in for Unity: UQuery (Q/Query extension methods and UQueryBuilder<T>).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Builds element queries as a root plus a growing array of filter predicates. Each builder
    /// call returns a new builder with one more filter, and terminal calls walk the elements
    /// gathered by VisualElement.Collect, yielding those of type T that pass every filter. Q and
    /// Query start a builder with a name/class filter.
    /// </summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement m_Root;
        private readonly Func<VisualElement, bool>[] m_Filters;

        public UQueryBuilder(VisualElement visualElement) : this(visualElement, Array.Empty<Func<VisualElement, bool>>()) { }

        private UQueryBuilder(VisualElement root, Func<VisualElement, bool>[] filters)
        {
            m_Root = root;
            m_Filters = filters;
        }

        private UQueryBuilder<T2> With<T2>(Func<VisualElement, bool> f) where T2 : VisualElement
        {
            var list = (m_Filters ?? Array.Empty<Func<VisualElement, bool>>()).ToList();
            if (f != null) list.Add(f);
            return new UQueryBuilder<T2>(m_Root, list.ToArray());
        }

        internal static Func<VisualElement, bool> Match(string name, IEnumerable<string> classes)
        {
            var cls = classes?.Where(c => c != null).ToArray() ?? Array.Empty<string>();
            return e => (name == null || e.name == name) && cls.All(e.ClassListContains);
        }

        public UQueryBuilder<T2> OfType<T2>(string name = null, params string[] classes) where T2 : VisualElement
        {
            var m = Match(name, classes);
            return With<T2>(e => e is T2 && m(e));
        }

        public UQueryBuilder<T> Name(string name) => With<T>(e => e.name == name);
        public UQueryBuilder<T> Class(string className) => With<T>(e => e.ClassListContains(className));
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => With<T>(e => e is T t && selectorPredicate(t));

        private IEnumerable<T> Enumerate()
        {
            if (m_Root == null) yield break;
            var all = new List<VisualElement>();
            VisualElement.Collect(m_Root, all);
            var filters = m_Filters ?? Array.Empty<Func<VisualElement, bool>>();
            foreach (var e in all)
            {
                if (e is T t && filters.All(f => f(e))) yield return t;
            }
        }

        public List<T> ToList() => Enumerate().ToList();
        public void ToList(List<T> results) => results.AddRange(Enumerate());
        public T First() => Enumerate().FirstOrDefault();
        public T Last() => Enumerate().LastOrDefault();
        public T AtIndex(int index) => Enumerate().Skip(index).FirstOrDefault();

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => e.Query<T>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<VisualElement>(e).OfType<T>(name, className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => e.Query<VisualElement>(name, className);
    }
}
