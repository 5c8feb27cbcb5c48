// Stand-in for the optional Mod Menu plug-in: it records the button, setting and tuning rows other
// plug-ins register. Pressing a button runs its status check, then its action; changing a setting
// sets its config entry. On a client a row sent to the host is read-only.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "0.3.6")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public static class MenuApi
    {
        public class Row
        {
            public string Tab, Label, Hint, Group;
            public Func<string> Action, Status;
            public bool HostOnly, Cheat, SendToHost;
            public ConfigEntryBase Entry;
        }

        public static readonly List<Row> Rows = new List<Row>();
        private static string _group;

        public static void Button(string tab, string label, Func<string> action, bool hostOnly, bool cheat, Func<string> status, string hint) =>
            Rows.Add(new Row { Tab = tab, Label = label, Action = action, HostOnly = hostOnly, Cheat = cheat, Status = status, Hint = hint, Group = _group });

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool sendToHost, string hint = null) =>
            Rows.Add(new Row { Tab = tab, Label = label, Entry = entry, SendToHost = sendToHost, Hint = hint, Group = _group });

        /// <summary>The rows the action registers go into the tuning group.</summary>
        public static void Tuning(Action rows)
        {
            _group = "Tuning";
            try { rows(); } finally { _group = null; }
        }

        public static string Press(string label)
        {
            var row = Rows.FirstOrDefault(r => r.Action != null && r.Label == label);
            if (row == null) return "no button " + label;
            return row.Status?.Invoke() ?? row.Action() ?? "";
        }

        /// <summary>A setting is named by its label or its config key.</summary>
        public static string Set(string name, string value)
        {
            var row = Rows.FirstOrDefault(r => r.Entry != null && (r.Label == name || r.Entry.Key == name));
            if (row == null) return "no setting " + name;
            var nm = NetworkManager.Singleton;
            if (row.SendToHost && nm != null && nm.IsListening && !nm.IsServer) return row.Label + " is the host's to set";
            try { row.Entry.SetSerializedValue(value); }
            catch (FormatException) { return value + " isn't a " + row.Entry.SettingType.Name; }
            return row.Label + " = " + row.Entry.GetSerializedValue();
        }
    }
}
