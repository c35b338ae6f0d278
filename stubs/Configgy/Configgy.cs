// Stand-in for the Configgy mod's menu registry: one config page per loaded plug-in.
using System;
using System.Collections.Generic;
using BepInEx;

namespace Configgy
{
    /// <summary>One generated config page.</summary>
    public class ConfigMenu
    {
        public ConfigMenu(string displayName, string guid)
        {
            DisplayName = displayName;
            GUID = guid;
        }

        public string DisplayName { get; }
        public string GUID { get; }
    }

    /// <summary>Holds the pages; the plug-in edits menus by reflection.</summary>
    public static class ConfigurationManager
    {
        private static readonly List<ConfigMenu> menus = new List<ConfigMenu>();

        /// <summary>Host/test view of the page list.</summary>
        public static IList<ConfigMenu> Menus => menus;

        /// <summary>Adds a page for every live plug-in that has none yet.</summary>
        public static void BuildMenus()
        {
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(BaseUnityPlugin)))
            {
                BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(o.GetType(), typeof(BepInPlugin));
                if (menus.Exists(m => m.GUID == info.GUID)) continue;
                menus.Add(new ConfigMenu(info.Name, info.GUID));
            }
        }
    }
}
