using System;

namespace CALRERA.WindowFramework.Theming.Json
{
    /// <summary>
    /// Node kind of a parsed JSON value.
    /// </summary>
    public enum JsonKind
    {
        /// <summary>
        /// Numbers are split into separate Integer and Float kinds.
        /// </summary>
        Object,
        Array,
        String,
        Integer,
        Float,
        Boolean,
        Null
    }

    /// <summary>Serialization layout policy.</summary>
    public enum JsonFormatting
    {
        /// <summary>
        /// This describes the layout of the serialized output only.
        /// </summary>
        None,
        Indented
    }
}
