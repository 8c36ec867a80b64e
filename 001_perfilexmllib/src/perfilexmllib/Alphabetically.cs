using System;
using System.Collections;
using System.Collections.Generic;

namespace perfilexmllib
{
    /// <summary>
    /// Orders subsystems by their names.
    /// </summary>
    public class Alphabetically : IComparer<SubSystem>
    {
        public int Compare(SubSystem x, SubSystem y)
        {
            return String.CompareOrdinal(x.Name, y.Name);
        }
    }

    /// <summary>
    /// Orders the items of a subsystem, which are subsystems and containers, by name: a subsystem's
    /// Name and a container's ShortName.
    /// </summary>
    public class SubTreeAlphabetically : IComparer
    {
        public int Compare(object x, object y)
        {
            return String.CompareOrdinal(NameOf(x), NameOf(y));
        }

        private static string NameOf(object item)
        {
            SubSystem sub = item as SubSystem;
            if (sub != null)
                return sub.Name;
            return ((SubSystemContainer)item).ShortName;
        }
    }
}
