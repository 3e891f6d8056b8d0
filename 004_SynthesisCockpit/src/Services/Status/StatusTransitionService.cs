using System;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Authority;

namespace SynthesisCockpit.Services.Status;

/// <summary>
/// Status transitions caused by edits made in Revit itself: a geometric change of a live
/// reservation makes it Modified on the BE side and puts its SYN and STR verdicts back to pending
/// (a validation given to the old geometry no longer holds).
/// </summary>
public class StatusTransitionService
{
    public void OnNativeGeometricChange(ReservationEntry rsv)
    {
        if (rsv == null) return;
        var st = rsv.Status ??= new TriStatus();
        if (st.Be == BeStatus.Deleted || st.Be == BeStatus.New) return;
        var before = $"{st.Be}/{st.Syn}/{st.Str}";
        st.Be = BeStatus.Modified;
        st.Syn = SynStatus.Pending;
        st.Str = StrStatus.Pending;
        var after = $"{st.Be}/{st.Syn}/{st.Str}";
        if (before == after) return;
        var now = DateTime.UtcNow;
        var by = RoleResolver.CurrentUserId();
        rsv.ModifiedAt = now;
        rsv.ModifiedBy = by;
        rsv.ChangeLog.Add(new ChangeLogEntry
        {
            Parameter = "STATUS", OldValue = before, NewValue = after,
            Source = "revit", ChangedAt = now, ChangedBy = by,
        });
        rsv.RaiseStatusChanged();
    }
}
