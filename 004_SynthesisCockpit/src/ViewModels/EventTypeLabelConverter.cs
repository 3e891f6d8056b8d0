using System;
using System.Globalization;
using Lordador.UI.Helpers;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// Display texts of cloud events: the event type's label (string key Evt_&lt;type&gt;), its
    /// short detail, the actor's name, site-check statuses (Site_Status_&lt;status&gt;) and field
    /// names (Field_&lt;field&gt;). A key missing from the string tables shows the raw code made
    /// readable.
    /// </summary>
    internal static class EventTypeLabelConverter
    {
        public static string Label(string type) => Tr("Evt_" + type, type);

        public static string Summary(ScEvent ev) => ev?.DetailText;

        public static string ActorText(ActorLabelKind kind, string name)
        {
            switch (kind)
            {
                case ActorLabelKind.Named: return name;
                case ActorLabelKind.Me: return Tr("Jnl_Actor_Me", "Moi");
                case ActorLabelKind.Removed: return Tr("Jnl_Actor_Removed", "Ancien membre");
                default: return Tr("Jnl_Actor_Unknown", "—");
            }
        }

        public static string SiteStatusLabel(string status) => Tr("Site_Status_" + status, status);

        public static string FieldLabel(string field) => Tr("Field_" + field, field);

        private static string Tr(string key, string raw)
        {
            var text = LocalizationService.GetString(key);
            if (!string.IsNullOrEmpty(text) && text != key) return text;
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var readable = raw.Replace('_', ' ');
            return CultureInfo.CurrentUICulture.TextInfo.ToUpper(readable[0]) + readable.Substring(1);
        }
    }

    /// <summary>Display label of a host type code (wall, floor, beam…); other values are shown as they are.</summary>
    public static class HostTypeLabelConverter
    {
        public static string Label(string hostType)
        {
            if (string.IsNullOrWhiteSpace(hostType)) return hostType;
            var key = "Host_" + hostType.Trim();
            var text = LocalizationService.GetString(key);
            return !string.IsNullOrEmpty(text) && text != key ? text : hostType.Trim();
        }
    }
}
