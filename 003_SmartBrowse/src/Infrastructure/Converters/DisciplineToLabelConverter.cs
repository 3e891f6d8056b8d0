/*
 * Gives a short text badge for a Discipline value in one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Infrastructure.Converters;

/// <summary>
/// Maps a <see cref="Discipline"/> to a compact three‑letter badge label.
/// </summary>
public sealed class DisciplineToLabelConverter : IValueConverter
{
    /// <summary>
    /// Unmapped enum values and non-Discipline inputs, including null, both show "?". The colour
    /// converters return Binding.DoNothing in these cases instead.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is Discipline d
            ? d switch
            {
                Discipline.Structure    => "STR",
                Discipline.Mep          => "MEP",
                Discipline.Architecture => "ARC",
                Discipline.Generic      => "GEN",
                Discipline.All          => "ALL",
                _                       => "?",
            }
            : "?";

    /// <summary>
    /// Returning Binding.DoNothing leaves the source unchanged if the target ever writes back.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
