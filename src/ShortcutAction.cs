using GraveyardOrbit;
using UnityEngine;

namespace GraveBuilder
{
    /// One rebindable action: the stable id a saved binding is keyed on, the string-table entry its name comes from
    /// (with an English fallback) and the key it ships with.
    public sealed class ShortcutAction
    {
        /// <summary>
        /// Id is what a saved binding is keyed on. Changing an existing id detaches any binding
        /// saved under the old one.
        /// </summary>
        public readonly string Id;
        public readonly string LocKey;
        public readonly string English;
        public readonly KeyCode Default;

        public ShortcutAction(string id, string locKey, string english, KeyCode def)
        {
            Id = id;
            LocKey = locKey;
            English = english;
            Default = def;
        }

        /// <summary>
        /// Resolved through Loc.T on every read rather than cached, with English as the fallback
        /// text passed in.
        /// </summary>
        public string DisplayName => Loc.T(LocKey, English);
        public KeyCode Current => ShortcutBindings.Get(Id);
    }
}
