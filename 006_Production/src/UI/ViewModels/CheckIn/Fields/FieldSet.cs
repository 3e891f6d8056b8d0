using System;
using System.Collections.Generic;
using Production.Models;
using Production.Services.Data;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields
{
    /// <summary>
    /// Helpers over a bundle's question list. Everything reads the fields'
    /// own keys — no positional assumptions, so field order and labels
    /// don't matter here.
    /// </summary>
    public static class FieldSet
    {
        /// <summary>
        /// True once any field in the set has been touched.
        /// </summary>
        public static bool HasDraft(IEnumerable<FieldViewModel> fields)
        {
            if (fields == null) return false;

            foreach (var field in fields)
            {
                if (field != null && field.IsTouched) return true;
            }
            return false;
        }

        /// <summary>The first field that reports a missing reason, or null.</summary>
        public static FieldViewModel FirstMissing(IEnumerable<FieldViewModel> fields)
        {
            if (fields == null) return null;

            foreach (var field in fields)
            {
                if (field != null && field.MissingReason.HasValue) return field;
            }
            return null;
        }

        /// <summary>How many required fields are still missing.</summary>
        public static int MissingCount(IEnumerable<FieldViewModel> fields)
        {
            if (fields == null) return 0;

            int count = 0;
            foreach (var field in fields)
            {
                // Optional fields with a missing reason, such as a bad date, are not counted here
                // though FirstMissing returns them.
                if (field != null && field.IsRequired && field.MissingReason.HasValue) count++;
            }
            return count;
        }

        /// <summary>
        /// Lifts the five system values out of their fields. The work date
        /// falls back to the given date on an empty or absent field, so a
        /// submit never fails on a date nobody had to choose.
        /// </summary>
        public static CheckInSystemValues BuildSystem(
            IEnumerable<FieldViewModel> fields,
            DateTime fallbackWorkDate)
        {
            DateTime? workDate = null;
            bool hasWorkDate = false;
            string workKind = null;
            double? hours = null;
            int? progress = null;
            string status = null;

            if (fields != null)
            {
                foreach (var field in fields)
                {
                    if (field == null) continue;

                    if (string.Equals(field.Key, "work_date", StringComparison.Ordinal))
                    {
                        // A work_date field of another type is ignored, and the fallback date
                        // applies.
                        if (field is DateFieldVm d)
                        {
                            hasWorkDate = true;
                            workDate = d.Value;
                        }
                    }
                    else if (string.Equals(field.Key, "work_kind", StringComparison.Ordinal))
                    {
                        // Empty codes are ignored, so the system value stays null rather than an
                        // empty string.
                        if (field is EnumFieldVm e && !string.IsNullOrEmpty(e.SelectedCode))
                            workKind = e.SelectedCode;
                    }
                    else if (string.Equals(field.Key, "hours", StringComparison.Ordinal))
                    {
                        if (field is NumberFieldVm n) hours = n.Value;
                    }
                    else if (string.Equals(field.Key, "progress", StringComparison.Ordinal))
                    {
                        if (field is PercentFieldVm p) progress = p.Value;
                    }
                    else if (string.Equals(field.Key, "status", StringComparison.Ordinal))
                    {
                        if (field is EnumFieldVm st && !string.IsNullOrEmpty(st.SelectedCode))
                            status = st.SelectedCode;
                    }
                }
            }

            // Example: the field exists but is empty and the fallback is 14:30 on some day, so the
            // work date becomes that day at midnight.
            if (!hasWorkDate || !workDate.HasValue) workDate = fallbackWorkDate.Date;

            return new CheckInSystemValues
            {
                WorkDate = workDate,
                WorkKindCode = workKind,
                Hours = hours,
                Progress = progress,
                Status = status
            };
        }

        /// <summary>
        /// Seeds an enum field to its preset only when it has no valid pick,
        /// so a pick the user already made is never overwritten. Falls back
        /// to the first option when the preset is not offered.
        /// </summary>
        public static void SeedPreferred(EnumFieldVm field, string preferred)
        {
            if (field == null || field.Options.Count == 0) return;
            // A pick already valid under the current options is left as it is; an invalid or empty
            // one is replaced.
            if (Contains(field, field.SelectedCode)) return;

            // Assumes the first option is non-null; SetOptions skips nulls but the constructor
            // copies options as given.
            field.Seed(Contains(field, preferred) ? preferred : field.Options[0].Code);
        }

        private static bool Contains(EnumFieldVm field, string code)
        {
            if (string.IsNullOrEmpty(code)) return false;

            for (int i = 0; i < field.Options.Count; i++)
            {
                var option = field.Options[i];
                if (option != null && string.Equals(option.Code, code, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the custom values. Reserved keys are excluded: a system
        /// field has its own column, and must not be copied into the value map.
        /// </summary>
        public static Dictionary<string, object> BuildValues(IEnumerable<FieldViewModel> fields)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            if (fields == null) return values;

            foreach (var field in fields)
            {
                if (field == null) continue;
                // Runs before ToPayload, so a reserved field's value is never computed for the
                // map.
                if (SystemFieldKeys.IsReserved(field.Key)) continue;

                var payload = field.ToPayload();
                // Null payloads are left out, so an unanswered question has no key at all; a
                // repeated key keeps the last field's value.
                if (payload != null) values[field.Key] = payload;
            }
            return values;
        }
    }
}
