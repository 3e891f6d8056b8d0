using System;
using System.Collections.Generic;
using System.Globalization;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>Une ligne de la section « Site quality » (onglet « Lots à mettre à
    /// jour », projet cloud). Data pure — AUCUNE logique métier : le tri et les
    /// agrégats sont dans SiteCheckLogic.
    /// PhotoKeys = clés des originaux, ThumbKeys = clés des miniatures.</summary>
    public sealed class SiteCheckRow
    {
        public string Key { get; set; }
        public string ReservationUid { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Blank numbers show "—" so the column never looks empty.
        /// </summary>
        public string NumberText { get { return (string.IsNullOrWhiteSpace(Number)) ? "—" : Number; } }
        public string LotCode { get; set; }
        public string LotColorHex { get; set; }
        public string LotBgColorHex { get; set; }
        public string Level { get; set; }
        public string HostName { get; set; }
        public string StatusCode { get; set; }
        public string StatusLabel { get; set; }
        public IReadOnlyList<string> PhotoKeys { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> ThumbKeys { get; set; } = Array.Empty<string>();
        public int PhotoCount { get; set; }
        /// <summary>
        /// Lots never checked show an empty count instead of 0.
        /// </summary>
        public string PhotoCountText { get { return (IsNeverChecked) ? string.Empty : (PhotoCount.ToString(CultureInfo.InvariantCulture)); } }
        public string CheckedByName { get; set; }
        public DateTime? CheckedAtLocal { get; set; }
        /// <summary>
        /// Already local, so only formatted as a short date in the UI culture; null gives an empty
        /// string.
        /// </summary>
        public string DateText { get { return (CheckedAtLocal == null) ? string.Empty : (CheckedAtLocal.Value.ToString("d", CultureInfo.CurrentUICulture)); } }
        public string Note { get; set; }
        public string RequestId { get; set; }
        public bool IsNeverChecked { get; set; }
    }
}
