// Stand-in for V Rising's ShowOnBuffBarData (game code that cannot be had here): the managed component of a buff
// prefab that says how the client's buff bar shows the buff, one entry per line it shows.
using ProjectM.UI;
using Stunlock.Localization;
using UnityEngine;

namespace ProjectM
{
    public class ShowOnBuffBarData : Il2CppSystem.Object
    {
        public class Entry : Il2CppSystem.Object
        {
            public LocalizationKey Header;
            public LocalizedStringBuilderBase Description;
            public Sprite Icon;
            public bool UseParentNameAndDescription;
            public bool DisplayLifetime = true;
            public bool HideLifetimeText;
        }

        public Il2CppSystem.Collections.Generic.List<Entry> Entries = new();
    }
}
