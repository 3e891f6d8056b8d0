/*
 * Turns an OpeningModel's reservations into dashboard figures. Load stores the model, rebuilds the
 * level list and calls Refresh. Refresh filters rows by the selected level, then counts status and
 * validation buckets, fills the lot and host bar lists and the QA alerts, and raises change
 * notifications for the computed properties. Which status and validation fields are read depends
 * on whether the session is a cloud project. Refresh also stores the UIDs behind each validation,
 * waiting and QA figure in a shared dictionary, which DrillDown reads to build the request handed
 * to DrillDownRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

using Lordador.UI.Helpers;

using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Status;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.ViewModels;

public class DashboardViewModel : ViewModelBase
{
	/// <summary>
	/// Centre (60,60) and radius 45 of the donut, in the coordinates of the path strings ArcSegPath
	/// writes.
	/// </summary>
	private const double _donutCx = 60.0;

	private const double _donutCy = 60.0;

	private const double _donutR = 45.0;

	private OpeningModel _model;

	private string _selectedLevel;

	/// <summary>
	/// Starts true, so before any selection the dashboard is unfiltered.
	/// </summary>
	private bool _allLevels = true;

	/// <summary>
	/// Maps drill codes such as "str:pending", "waiting" or "qa:dup" to UID lists. Refresh clears
	/// and refills it, and DrillDown only reads it.
	/// </summary>
	private readonly Dictionary<string, List<string>> _drillSets = new Dictionary<string, List<string>>();

	/// <summary>
	/// Host bars take these keys in turn, wrapping after the sixth, so the seventh host group
	/// reuses InfoBrush.
	/// </summary>
	private static readonly string[] _hostPalette = new string[6] { "InfoBrush", "PurpleBrush", "TealBrush", "WarningBrush", "DangerBrush", "Text2Brush" };

	/// <summary>
	/// Localized, so its text changes with the culture; the CultureChanged handler re-resolves it
	/// for that reason.
	/// </summary>
	private static string AllLevelsLabel => LocalizationService.GetString("Filter_AllLevels");

	/// <summary>
	/// True when the all-levels flag is set or no level name is held, so a null or empty selection
	/// also means no filter.
	/// </summary>
	private bool IsAllLevels
	{
		get
		{
			if (!_allLevels)
			{
				return string.IsNullOrEmpty(_selectedLevel);
			}
			return true;
		}
	}

	public ObservableCollection<string> AvailableLevels { get; } = new ObservableCollection<string>();

	public ObservableCollection<BarChartItem> ByLot { get; } = new ObservableCollection<BarChartItem>();

	public ObservableCollection<BarChartItem> ByHost { get; } = new ObservableCollection<BarChartItem>();

	public ObservableCollection<QaItem> QaAlerts { get; } = new ObservableCollection<QaItem>();

	public ICommand DrillDownCommand { get; }

	/// <summary>
	/// DrillDown returns without doing anything while this is null.
	/// </summary>
	public Action<DashboardDrillDown> DrillDownRequested { get; set; }

	public DashboardViewModel()
	{
		DrillDownCommand = new RelayCommand<string>(DrillDown);
		// The selection is captured first and then restored, because the old all-levels label
		// belongs to the previous culture. A real level is kept only if it is still in the rebuilt
		// list; otherwise the selection falls back to the new all-levels label.
		LocalizationService.CultureChanged += delegate
		{
			bool allLevels = _allLevels;
			string selectedLevel = _selectedLevel;
			RebuildLevelList();
			if (allLevels || !AvailableLevels.Contains(selectedLevel))
			{
				_selectedLevel = AllLevelsLabel;
				_allLevels = true;
			}
			else
			{
				_selectedLevel = selectedLevel;
				_allLevels = false;
			}
			OnPropertyChanged("SelectedLevel");
			OnPropertyChanged("TopbarSubtitle");
			OnPropertyChanged("KpiLiveTotalText");
			OnPropertyChanged("QaAlertCountText");
			Refresh();
		};
	}

	public string SelectedLevel
	{
		get
		{
			return _selectedLevel;
		}
		set
		{
			// Null, empty or the localized all-levels label all clear the filter. The flag is set
			// before Refresh runs, and Refresh is called after Set without checking whether the
			// value changed.
			_allLevels = string.IsNullOrEmpty(value) || value == AllLevelsLabel;
			Set(ref _selectedLevel, value, "SelectedLevel");
			OnPropertyChanged("TopbarSubtitle");
			Refresh();
		}
	}

	public string TopbarSubtitle
	{
		get
		{
			if (!IsAllLevels)
			{
				return _selectedLevel;
			}
			return AllLevelsLabel;
		}
	}

	public string KpiLiveTotalText => string.Format(LocalizationService.GetString("Dash_KpiTotalCount"), KpiLiveTotal);

	/// <summary>
	/// Counts alerts that have at least one row, not the rows themselves.
	/// </summary>
	public string QaAlertCountText => string.Format(LocalizationService.GetString("Dash_QaAlertCount"), QaAlerts.Count((QaItem q) => q.Value > 0));

	/// <summary>
	/// Based on KpiTotal, so a level holding only deleted reservations is not empty.
	/// </summary>
	public bool IsEmpty => KpiTotal == 0;

	public int KpiTotal { get; private set; }

	public int KpiNew { get; private set; }

	public int KpiActive { get; private set; }

	public int KpiModified { get; private set; }

	public int KpiValidated { get; private set; }

	public int KpiRefused { get; private set; }

	public int KpiDeleted { get; private set; }

	/// <summary>
	/// Like KpiTotal, but without deleted rows; validation figures and bar percentages divide by
	/// this.
	/// </summary>
	public int KpiLiveTotal { get; private set; }

	public int KpiPendingStr { get; private set; }

	public int KpiValidatedStr { get; private set; }

	public int KpiRejected { get; private set; }

	public double PctValidStr { get; private set; }

	public string PctValidStrText => PctValidStr.ToString("F0", CultureInfo.CurrentCulture) + " %";

	public bool ShowWaitingForMe { get; private set; }

	public int KpiWaitingForMe { get; private set; }

	/// <summary>
	/// Cloud projects read CloudStatut, and others read CoordStatus. The status counts and the
	/// deleted test both go through here.
	/// </summary>
	private static string StatSourceFor(ReservationEntry r)
	{
		if (!CloudSession.IsCloudProject)
		{
			return r.CoordStatus;
		}
		return r.CloudStatut;
	}

	private static bool IsDeleted(ReservationEntry r)
	{
		return StatSourceFor(r) == "deleted";
	}

	private static string ValidationSourceFor(ReservationEntry r)
	{
		if (!CloudSession.IsCloudProject)
		{
			return r.ValidationStatus;
		}
		return r.StrStatusCode;
	}

	/// <summary>
	/// The same validated bucket is matched by "approved" in cloud projects and by "validated"
	/// otherwise.
	/// </summary>
	private static string ValidatedStrCode
	{
		get
		{
			if (!CloudSession.IsCloudProject)
			{
				return "validated";
			}
			return "approved";
		}
	}

	/// <summary>
	/// Rows without a UID are skipped, so a drill list can be shorter than the count shown beside
	/// it.
	/// </summary>
	private static List<string> UidsOf(IEnumerable<ReservationEntry> rows)
	{
		return (from r in rows
			where !string.IsNullOrEmpty(r.Uid)
			select r.Uid).ToList();
	}

	/// <summary>
	/// Share of KpiTotal. It is 0 when the total is zero, which makes every donut path empty.
	/// </summary>
	private double Frac(int count)
	{
		if (KpiTotal <= 0)
		{
			return 0.0;
		}
		return (double)count / KpiTotal;
	}

	/// <summary>
	/// Each segment starts where the previous cumulative fraction ended, beginning at -90° (top).
	/// Example: total 10, new 5, active 5 gives new -90→90 and active 90→270. Rows with a status
	/// outside these six get no segment, so the ring does not close.
	/// </summary>
	public string DonutPathNew => DashboardViewModel.ArcSegPath(-90.0, -90.0 + 360.0 * Frac(KpiNew));

	public string DonutPathActive => DashboardViewModel.ArcSegPath(-90.0 + 360.0 * Frac(KpiNew), -90.0 + 360.0 * Frac(KpiNew + KpiActive));

	public string DonutPathModified => DashboardViewModel.ArcSegPath(-90.0 + 360.0 * Frac(KpiNew + KpiActive), -90.0 + 360.0 * Frac(KpiNew + KpiActive + KpiModified));

	public string DonutPathValidated => DashboardViewModel.ArcSegPath(-90.0 + 360.0 * Frac(KpiNew + KpiActive + KpiModified), -90.0 + 360.0 * Frac(KpiNew + KpiActive + KpiModified + KpiValidated));

	public string DonutPathRefused => DashboardViewModel.ArcSegPath(-90.0 + 360.0 * Frac(KpiNew + KpiActive + KpiModified + KpiValidated), -90.0 + 360.0 * Frac(KpiNew + KpiActive + KpiModified + KpiValidated + KpiRefused));

	public string DonutPathDeleted => DashboardViewModel.ArcSegPath(-90.0 + 360.0 * Frac(KpiNew + KpiActive + KpiModified + KpiValidated + KpiRefused), -90.0 + 360.0 * Frac(KpiNew + KpiActive + KpiModified + KpiValidated + KpiRefused + KpiDeleted));

	/// <summary>
	/// Each percentage is rounded on its own, so the six need not sum to 100; three equal counts
	/// give 33 each.
	/// </summary>
	public int PctNew
	{
		get
		{
			if (KpiTotal <= 0)
			{
				return 0;
			}
			return (int)Math.Round((double)KpiNew / KpiTotal * 100.0);
		}
	}

	public int PctActive
	{
		get
		{
			if (KpiTotal <= 0)
			{
				return 0;
			}
			return (int)Math.Round((double)KpiActive / KpiTotal * 100.0);
		}
	}

	public int PctModified
	{
		get
		{
			if (KpiTotal <= 0)
			{
				return 0;
			}
			return (int)Math.Round((double)KpiModified / KpiTotal * 100.0);
		}
	}

	public int PctValidated
	{
		get
		{
			if (KpiTotal <= 0)
			{
				return 0;
			}
			return (int)Math.Round((double)KpiValidated / KpiTotal * 100.0);
		}
	}

	public int PctRefused
	{
		get
		{
			if (KpiTotal <= 0)
			{
				return 0;
			}
			return (int)Math.Round((double)KpiRefused / KpiTotal * 100.0);
		}
	}

	public int PctDeleted
	{
		get
		{
			if (KpiTotal <= 0)
			{
				return 0;
			}
			return (int)Math.Round((double)KpiDeleted / KpiTotal * 100.0);
		}
	}

	/// <summary>
	/// Always resets to all levels, whatever was selected for the previous model.
	/// </summary>
	public void Load(OpeningModel model)
	{
		_model = model;
		RebuildLevelList();
		_allLevels = true;
		_selectedLevel = AllLevelsLabel;
		OnPropertyChanged("SelectedLevel");
		OnPropertyChanged("TopbarSubtitle");
		Refresh();
	}

	public void Refresh()
	{
		try
		{
			// Without a model, nothing changes and no notifications are raised.
			if (_model == null)
			{
				return;
			}
			List<ReservationEntry> levelRows = (IsAllLevels ? _model.Reservations : _model.Reservations.Where((ReservationEntry r) => r.Level == _selectedLevel).ToList());
			List<ReservationEntry> live = levelRows.Where((ReservationEntry r) => !IsDeleted(r)).ToList();
			// KpiTotal includes deleted rows because the donut and the Pct* values divide by it.
			// Bars, validation and QA use only the live rows.
			KpiTotal = levelRows.Count;
			KpiNew = levelRows.Count((ReservationEntry r) => StatSourceFor(r) == "new");
			KpiActive = levelRows.Count((ReservationEntry r) => StatSourceFor(r) == "active");
			KpiModified = levelRows.Count((ReservationEntry r) => StatSourceFor(r) == "modified");
			KpiValidated = levelRows.Count((ReservationEntry r) => StatSourceFor(r) == "validated");
			KpiRefused = levelRows.Count((ReservationEntry r) => StatSourceFor(r) == "refused");
			KpiDeleted = levelRows.Count((ReservationEntry r) => StatSourceFor(r) == "deleted");
			// Cleared so that codes from the previous model or level cannot drill into stale UIDs.
			// "stat:" and "total" codes are never stored here.
			_drillSets.Clear();
			KpiLiveTotal = live.Count;
			List<ReservationEntry> pending = live.Where((ReservationEntry r) => ValidationSourceFor(r) == "pending").ToList();
			List<ReservationEntry> validated = live.Where((ReservationEntry r) => ValidationSourceFor(r) == ValidatedStrCode).ToList();
			List<ReservationEntry> rejected = live.Where((ReservationEntry r) => ValidationSourceFor(r) == "rejected").ToList();
			KpiPendingStr = pending.Count;
			KpiValidatedStr = validated.Count;
			KpiRejected = rejected.Count;
			// Math.Round rounds halves to even: 1 validated of 8 live gives 12.5, which becomes
			// 12.
			PctValidStr = ((KpiLiveTotal > 0) ? Math.Round((double)KpiValidatedStr / KpiLiveTotal * 100.0) : 0.0);
			_drillSets["str:pending"] = UidsOf(pending);
			_drillSets["str:validated"] = UidsOf(validated);
			_drillSets["str:rejected"] = UidsOf(rejected);
			ShowWaitingForMe = WaitingForMe.AppliesToCurrentRole;
			// When the role does not apply, an empty list is used, so the "waiting" code still
			// resolves to an empty UID list.
			List<ReservationEntry> waiting = (ShowWaitingForMe ? live.Where(WaitingForMe.IsAwaitingMe).ToList() : new List<ReservationEntry>());
			KpiWaitingForMe = waiting.Count;
			_drillSets["waiting"] = UidsOf(waiting);
			ByLot.Clear();
			foreach (LotEntry lot in _model.Lots ?? Enumerable.Empty<LotEntry>())
			{
				// A null colour defaults to 4A9EFF. An 8-digit value loses its first two digits,
				// so FF4A9EFF becomes 4A9EFF and the bar always gets "#" plus six digits here.
				string colorHex = lot.ColorHex?.TrimStart('#') ?? "4A9EFF";
				if (colorHex.Length == 8)
				{
					colorHex = colorHex.Substring(2);
				}
				// The label falls back to Label when Code is null, but counting matches on Code,
				// so such a lot counts live rows whose Lot is null.
				ByLot.Add(new BarChartItem
				{
					Label = (lot.Code ?? lot.Label),
					Count = live.Count((ReservationEntry r) => r.Lot == lot.Code),
					Color = ("#" + colorHex),
					Percent = PercentOfLive(live.Count((ReservationEntry r) => r.Lot == lot.Code))
				});
			}
			ByHost.Clear();
			int hostIndex = 0;
			// Blank or whitespace host types share a null key shown as Dash_HostNotSet. Groups are
			// sorted by size, largest first, and groups of equal size keep the order in which they
			// first appear.
			foreach (IGrouping<string, ReservationEntry> hostGroup in from g in live.GroupBy(delegate(ReservationEntry r)
				{
					if (!string.IsNullOrWhiteSpace(r.HostType))
					{
						return r.HostType;
					}
					return null;
				})
				orderby g.Count() descending
				select g)
			{
				ByHost.Add(new BarChartItem
				{
					Label = ((hostGroup.Key == null) ? LocalizationService.GetString("Dash_HostNotSet") : HostTypeLabelConverter.Label(hostGroup.Key)),
					Count = hostGroup.Count(),
					BrushKey = _hostPalette[hostIndex++ % _hostPalette.Length],
					Percent = PercentOfLive(hostGroup.Count())
				});
			}
			RefreshQa(live);
			// These names must match the property names exactly for bindings to update.
			// QaAlertCountText is raised separately, inside RefreshQa.
			string[] computedProperties = new string[30]
			{
				"IsEmpty", "KpiTotal", "KpiNew", "KpiActive", "KpiModified", "KpiValidated", "KpiRefused", "KpiDeleted", "KpiLiveTotal", "KpiLiveTotalText",
				"KpiPendingStr", "KpiValidatedStr", "KpiRejected", "PctValidStr", "PctValidStrText", "ShowWaitingForMe", "KpiWaitingForMe", "DonutPathNew", "DonutPathActive", "DonutPathModified",
				"DonutPathValidated", "DonutPathRefused", "DonutPathDeleted", "PctNew", "PctActive", "PctModified", "PctValidated", "PctRefused", "PctDeleted", "TopbarSubtitle"
			};
			foreach (string propertyName in computedProperties)
			{
				OnPropertyChanged(propertyName);
			}
		}
		catch (Exception exception)
		{
			// The exception is logged and swallowed. Properties set before the failure keep their
			// new values but raise no notification.
			LogService.Error(exception, "DashboardViewModel.Refresh failed");
		}
	}

	/// <summary>
	/// A code takes one of three forms: "total" filters by level only, "stat:&lt;status&gt;"
	/// filters by status, and anything else must be a key stored by the last Refresh. Level is null
	/// when all levels are shown.
	/// </summary>
	private void DrillDown(string code)
	{
		try
		{
			if (string.IsNullOrEmpty(code) || DrillDownRequested == null)
			{
				return;
			}
			string level = (IsAllLevels ? null : _selectedLevel);
			DashboardDrillDown drillDown;
			if (code == "total")
			{
				drillDown = new DashboardDrillDown
				{
					Level = level
				};
			}
			else if (code.StartsWith("stat:", StringComparison.Ordinal))
			{
				// Skips the five characters of "stat:"; for example, "stat:modified" yields the
				// stat "modified" and the label key Statut_Modified.
				string stat = code.Substring(5);
				drillDown = new DashboardDrillDown
				{
					Stat = stat,
					Level = level,
					LabelKey = StatusLabelKey(stat)
				};
			}
			else
			{
				// Unknown codes, including QA codes before any Refresh has run, log a warning and
				// raise no request.
				if (!_drillSets.TryGetValue(code, out var uids))
				{
					LogService.Warning("DashboardViewModel.DrillDown: unknown target '{Code}'", code);
					return;
				}
				drillDown = new DashboardDrillDown
				{
					Uids = uids,
					Level = level,
					LabelKey = DrillLabelKey(code)
				};
			}
			DrillDownRequested(drillDown);
		}
		catch (Exception exception)
		{
			LogService.Error(exception, "DashboardViewModel.DrillDown '{Code}' failed", code);
		}
	}

	/// <summary>
	/// Any status not listed falls back to the total-reservations label key.
	/// </summary>
	private static string StatusLabelKey(string stat)
	{
		return stat switch
		{
			"new" => "Statut_New", 
			"active" => "Statut_Active", 
			"modified" => "Statut_Modified", 
			"validated" => "Statut_Validated", 
			"refused" => "Statut_Refused", 
			"deleted" => "Statut_Deleted", 
			_ => "Kpi_TotalRsv", 
		};
	}

	private static string DrillLabelKey(string code)
	{
		return code switch
		{
			"str:pending" => "Validation_PendingStr", 
			"str:validated" => "Validation_ValidatedStr", 
			"str:rejected" => "Validation_RejectedStr", 
			"waiting" => "Dash_WaitingForMe", 
			"qa:dup" => "Dash_Qa_GeoDuplicates", 
			"qa:noai" => "Dash_Qa_NoAiSol", 
			"qa:dims" => "Dash_Qa_DimsOutOfRange", 
			"qa:nolevel" => "Dash_Qa_NoLevel", 
			_ => "Syn_Dashboard_Title", 
		};
	}

	/// <summary>
	/// Relative to live rows, unlike the Pct* properties. Example: 3 of 7 gives 42.86, which
	/// becomes 43.
	/// </summary>
	private int PercentOfLive(int count)
	{
		if (KpiLiveTotal <= 0)
		{
			return 0;
		}
		return (int)Math.Round((double)count / KpiLiveTotal * 100.0);
	}

	/// <summary>
	/// The all-levels label always comes first. Non-empty levels follow, deduplicated
	/// case-insensitively so the first spelling seen is kept, and sorted with the default string
	/// comparer.
	/// </summary>
	private void RebuildLevelList()
	{
		AvailableLevels.Clear();
		AvailableLevels.Add(AllLevelsLabel);
		if (_model?.Reservations == null)
		{
			return;
		}
		foreach (string item in from l in _model.Reservations.Select((ReservationEntry r) => r.Level)
				.Where((string l) => !string.IsNullOrEmpty(l))
				.Distinct(StringComparer.OrdinalIgnoreCase)
			orderby l
			select l)
		{
			AvailableLevels.Add(item);
		}
	}

	/// <summary>
	/// Compares every pair of rows that have coordinates, which takes quadratic time. The squared
	/// distance is tested against the constant, so no square root is needed.
	/// </summary>
	private void RefreshQa(List<ReservationEntry> live)
	{
		QaAlerts.Clear();
		List<ReservationEntry> withXyz = live.Where((ReservationEntry r) => r.OriginXyz != null).ToList();
		// Holds indexes into withXyz, so a row close to several others is still counted once. Each
		// OriginXyz is indexed up to [2].
		HashSet<int> flagged = new HashSet<int>();
		for (int i = 0; i < withXyz.Count; i++)
		{
			double[] originXyz = withXyz[i].OriginXyz;
			for (int j = i + 1; j < withXyz.Count; j++)
			{
				double[] otherXyz = withXyz[j].OriginXyz;
				double dx = originXyz[0] - otherXyz[0];
				double dy = originXyz[1] - otherXyz[1];
				double dz = originXyz[2] - otherXyz[2];
				if (dx * dx + dy * dy + dz * dz < 0.0269091216)
				{
					flagged.Add(i);
					flagged.Add(j);
				}
			}
		}
		AddQa("qa:dup", "Dash_Qa_GeoDuplicates", flagged.Select((int i) => withXyz[i]).ToList(), "danger");
		// Only rectangles can raise this alert.
		AddQa("qa:noai", "Dash_Qa_NoAiSol", live.Where((ReservationEntry r) => !r.AiSolM.HasValue && r.Shape == "rectangle").ToList(), "danger");
		// Non-rectangles are flagged for a diameter outside 30–800 mm, and rectangles for a width
		// or height outside 5–200 cm. The bounds are inclusive and missing values are never
		// flagged; for example, a width of 4 is flagged and a width of 200 is not.
		AddQa("qa:dims", "Dash_Qa_DimsOutOfRange", live.Where(delegate(ReservationEntry r)
		{
			if (!(r.Shape == "rectangle"))
			{
				double? diameterMm = r.DiameterMm;
				if (diameterMm.HasValue)
				{
					return diameterMm.Value < 30.0 || diameterMm.Value > 800.0;
				}
				return false;
			}
			double? widthCm = r.WidthCm;
			if (widthCm.HasValue && (widthCm.Value < 5.0 || widthCm.Value > 200.0))
			{
				return true;
			}
			double? heightCm = r.HeightCm;
			if (heightCm.HasValue)
			{
				return heightCm.Value < 5.0 || heightCm.Value > 200.0;
			}
			return false;
		}).ToList(), "warning");
		AddQa("qa:nolevel", "Dash_Qa_NoLevel", live.Where((ReservationEntry r) => string.IsNullOrEmpty(r.Level)).ToList(), "warning");
		OnPropertyChanged("QaAlertCountText");
	}

	/// <summary>
	/// Stores the UIDs under the same code the QA item carries, so clicking the item can drill into
	/// them. An alert with no rows gets the severity "success" whatever severity was passed.
	/// </summary>
	private void AddQa(string code, string labelKey, List<ReservationEntry> rows, string severity)
	{
		_drillSets[code] = UidsOf(rows);
		QaAlerts.Add(new QaItem
		{
			Code = code,
			Value = rows.Count,
			Label = LocalizationService.GetString(labelKey),
			Severity = ((rows.Count > 0) ? severity : "success")
		});
	}

	/// <summary>
	/// Builds a path-markup arc on the donut circle, sweeping clockwise because the y axis points
	/// down. Spans under 0.1° return an empty path, and a full circle is clamped to 359.9° because
	/// an arc whose end equals its start draws nothing. Example: -90→90 gives "M 60.00,15.00 A
	/// 45,45 0 0,1 60.00,105.00". Invariant culture keeps "." as the decimal separator in any UI
	/// culture.
	/// </summary>
	private static string ArcSegPath(double startDeg, double endDeg)
	{
		if (endDeg - startDeg < 0.1)
		{
			return "";
		}
		if (endDeg - startDeg >= 360.0)
		{
			endDeg = startDeg + 359.9;
		}
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		double startRad = startDeg * Math.PI / 180.0;
		double endRad = endDeg * Math.PI / 180.0;
		double startX = _donutCx + _donutR * Math.Cos(startRad);
		double startY = _donutCy + _donutR * Math.Sin(startRad);
		double endX = _donutCx + _donutR * Math.Cos(endRad);
		double endY = _donutCy + _donutR * Math.Sin(endRad);
		int largeArc = ((endDeg - startDeg > 180.0) ? 1 : 0);
		return string.Format(invariantCulture, "M {0:F2},{1:F2} A {2},{2} 0 {3},1 {4:F2},{5:F2}", new object[6] { startX, startY, _donutR, largeArc, endX, endY });
	}
}
/// <summary>
/// Request built by DrillDown. Stat is set for status drills and Uids for stored sets, while
/// neither is set for "total". A null Level means all levels.
/// </summary>
public class DashboardDrillDown
{
	public string Stat { get; set; }

	public string Level { get; set; }

	public IEnumerable<string> Uids { get; set; }

	public string LabelKey { get; set; }
}
