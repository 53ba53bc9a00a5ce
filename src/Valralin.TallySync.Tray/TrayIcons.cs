using System.Drawing.Drawing2D;
using Valralin.TallySync.Core;

namespace Valralin.TallySync.Tray;

/// <summary>
/// The icons, drawn here rather than shipped as files: a disc in the state's colour with a white
/// "V" on it. Null stands for no service: a grey ring, not a disc. Each icon is made once
/// and kept for the life of the program.
/// </summary>
internal static class TrayIcons
{
    private static readonly Dictionary<SyncState, Icon> ByState = new();
    private static Icon? _down;

    /// <summary>The windows' icon, in the brand blue.</summary>
    public static Icon App { get; } = Draw(Ui.Accent, filled: true);

    /// <summary>The notification-area icon of a state; null when the service is not there.</summary>
    public static Icon For(SyncState? state)
    {
        if (state is not { } known)
            return _down ??= Draw(ColorFor(null), filled: false);
        if (!ByState.TryGetValue(known, out var icon))
            icon = ByState[known] = Draw(ColorFor(known), filled: true);
        return icon;
    }

    /// <summary>
    /// Green while all is well, blue while syncing, amber while waiting for something outside,
    /// red when someone must act, grey when nothing runs. Names that share a value share a colour.
    /// </summary>
    public static Color ColorFor(SyncState? state) => state switch
    {
        SyncState.UpToDate => Ui.Good,
        SyncState.Syncing => Ui.Accent,
        SyncState.WaitingForTally or SyncState.Disconnected or SyncState.NeedsSetup => Color.FromArgb(202, 128, 0),
        SyncState.Error or SyncState.AuthError or SyncState.SettingsProblem => Ui.Bad,
        SyncState.Paused or SyncState.SignedOut => Color.FromArgb(128, 134, 142),
        _ => Color.FromArgb(150, 150, 150),
    };

    private static Icon Draw(Color color, bool filled)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(filled ? Color.White : color, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            if (filled)
            {
                using var brush = new SolidBrush(color);
                g.FillEllipse(brush, 1, 1, 30, 30);
            }
            else
            {
                using var ring = new Pen(color, 3f);
                g.DrawEllipse(ring, 2.5f, 2.5f, 27, 27);
            }
            g.DrawLines(pen, [new PointF(10, 11), new PointF(16, 22), new PointF(22, 11)]);
        }
        // GetHicon's handle is never freed: there are only a few icons, and they live as long as
        // the program.
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
