using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tray;

/// <summary>
/// Builds the pause menu items. Clicking an item calls <see cref="ServiceClient.PauseAsync"/>
/// or <see cref="ServiceClient.ResumeAsync"/> immediately.
/// </summary>
internal static class PauseMenu
{
    /// <summary>Executes a service request and reports its outcome on the UI thread.</summary>
    public delegate void Run(Task<(bool Ok, string Message, PipeResponse Response)> request);

    /// <summary>
    /// Fills <paramref name="items"/> with one entry per company. With more than one company
    /// the choice is: All companies, a popup of periods, and the companies each with its own
    /// submenu. When the latest status is unavailable, the menu falls back, safely, to the
    /// all-companies level.
    /// </summary>
    public static void Fill(ToolStripItemCollection items, StatusDto? status, Run run)
    {
        // The menu is rebuilt on every call, so old entries and their handlers are dropped, and
        // disposed with their submenus, first.
        foreach (var old in items.Cast<ToolStripItem>().ToList()) old.Dispose();
        items.Clear();
        var companies = status?.Companies ?? new List<CompanyStatusDto>();
        // With no company or only one, the periods sit at the top level and pause the whole
        // service (company null).
        if (companies.Count <= 1)
        {
            AddPeriods(items, null, run);
            return;
        }

        var all = new ToolStripMenuItem("All companies");
        AddPeriods(all.DropDownItems, null, run);
        items.Add(all);

        // Resume all appears only when at least one company is paused.
        if (companies.Any(c => c.IsPaused))
        {
            items.Add("Resume all", null, (_, _) => run(ServiceClient.ResumeAsync()));
        }

        items.Add(new ToolStripSeparator());
        foreach (var company in companies)
        {
            // The click handler captures this local, so each item acts on its own company.
            var name = company.Name;
            if (company.IsPaused)
            {
                // A paused company gets a resume command; you cannot pause by company again.
                items.Add(new ToolStripMenuItem("Resume " + Menu(name), null,
                    (_, _) => run(ServiceClient.ResumeAsync(name)))
                    { ToolTipText = company.Message });
                // A paused company gets no period submenu.
                continue;
            }
            var one = new ToolStripMenuItem(Menu(name));
            AddPeriods(one.DropDownItems, name, run);
            items.Add(one);
        }
    }

    private static void AddPeriods(ToolStripItemCollection items, string? company, Run run)
    {
        // A null company pauses every company. A null period means no end time.
        items.Add("For 30 minutes", null, (_, _) => run(ServiceClient.PauseAsync(30, company)));
        items.Add("For 2 hours", null, (_, _) => run(ServiceClient.PauseAsync(120, company)));
        items.Add("Until I resume", null, (_, _) => run(ServiceClient.PauseAsync(null, company)));
    }

    /// <summary>A menu item cannot show the ampersand of an ordinary name as text.</summary>
    private static string Menu(string name) => UiText.Truncate(name.Replace("&", "&&"), 60);

    /// <summary>True when syncing is off: every company paused, or the whole service is paused.</summary>
    public static bool AllPaused(StatusDto? s) =>
        s != null && (s.State == Core.SyncState.Paused || (s.Companies.Count > 0 && s.Companies.All(c => c.IsPaused)));
}
