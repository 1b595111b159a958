/*
 * Turns a camp event and its optional setup plan into display text for the UI, working out name,
 * location, date range and setup summary once in the constructor. The SetupEvent constructor
 * unpacks its event and plan into the main constructor. The plansKnown flag only changes the
 * summary wording when there is no plan.
 */
using MiroRio.Core.Api;

namespace MiroRio.ViewModels;

public sealed class CampEventViewModel : ViewModelBase
{
    private readonly bool _plansKnown;

    public CampEventViewModel(CampEvent model, SetupPlan? plan = null, bool plansKnown = true)
    {
        Id = model.Id;
        Plan = plan;
        _plansKnown = plansKnown;
        Name = model.Name;
        LocationText = string.IsNullOrWhiteSpace(model.Location) ? "地點未定" : model.Location!;
        DateRangeText = FormatRange(model);
    }

    public CampEventViewModel(SetupEvent setupEvent) : this(setupEvent.Event, setupEvent.Plan)
    {
    }

    public int Id { get; }
    public SetupPlan? Plan { get; }
    public bool CanStartSetup => Plan is not null;
    /// <summary>
    /// With no plan, plansKnown picks between a "not open" and a "status unknown" message; with a
    /// plan, it reports the step count, such as 3 steps for three entries.
    /// </summary>
    public string SetupSummaryText => Plan is null
        ? _plansKnown ? "目前未開放行前設定" : "無法確認行前設定狀態"
        : $"行前設定：{Plan.Steps.Count} 個步驟";
    public string Name { get; }
    public string DateRangeText { get; }
    public string LocationText { get; }

    private static string FormatRange(CampEvent model)
    {
        if (model.StartDate is null)
        {
            return "日期未定";
        }

        // A missing end date shows only the start; otherwise both dates in yyyy/MM/dd are joined
        // by a dash.
        var start = model.StartDate.Value.ToString("yyyy/MM/dd");
        return model.EndDate is null
            ? start
            : $"{start} – {model.EndDate.Value:yyyy/MM/dd}";
    }
}
