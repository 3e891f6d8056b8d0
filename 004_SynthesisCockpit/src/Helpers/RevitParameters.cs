using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Helpers;

public static class RevitParameters
{
    public const string OpeningNumber = "ELTELOR_OPENING_NUMBER";
    public const string OpeningDiscipline = "ELTELOR_OPENING_DISCIPLINE";
    public const string OpeningHost = "ELTELOR_OPENING_HOST";
    public const string OpeningWidth = "ELTELOR_OPENING_WIDTH";
    /// <summary>
    /// The parameter name is spelled "HEIGTH". It must match the shared parameter exactly, so it
    /// cannot be corrected here alone.
    /// </summary>
    public const string OpeningHeight = "ELTELOR_OPENING_HEIGTH";
    public const string OpeningDiameter = "ELTELOR_OPENING_DIAMETER";
    public const string OpeningBottomElevation = "ELTELOR_OPENING_BOTTOM_ELEVATION";
    public const string OpeningStatus = "ELTELOR_OPENING_STATUS";

    /// <summary>
    /// Clés de traçabilité des changements. Définies ici pour
    /// éviter les magic strings dispersées.
    /// </summary>
    public const string ChangeKeyPosition = "POSITION";
    /// <summary>
    /// Change-log key strings; renaming one leaves existing records unmatched.
    /// </summary>
    public const string ChangeKeyValidation = "VALIDATION_STR";

    public static class Families
    {
        public const string CircHor = "ELTELOR_OPN_CIRC_HOR";
        public const string CircVer = "ELTELOR_OPN_CIRC_VER";
        public const string RectHor = "ELTELOR_OPN_RECT_HOR";
        public const string RectVer = "ELTELOR_OPN_RECT_VER";

        /// <summary>
        /// Family lookups ignore case, so a name such as "eltelor_opn_rect_hor" still matches.
        /// </summary>
        public static readonly HashSet<string> All = new(StringComparer.OrdinalIgnoreCase)
        {
            CircHor, CircVer, RectHor, RectVer,
        };
    }

    }
