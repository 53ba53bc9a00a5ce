using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace Valralin.TallySync.Tray;

/// <summary>
/// The look every window shares: one font, a few colours, and the controls the windows are
/// built from. Sizes are in pixels at 100% scaling; the forms scale them with the display.
/// </summary>
internal static class Ui
{
    /// <summary>The brand blue: titles, links and primary buttons.</summary>
    public static readonly Color Accent = Color.FromArgb(0, 94, 184);

    /// <summary>Secondary text: hints, captions and a result still under way.</summary>
    public static readonly Color Muted = Color.FromArgb(96, 104, 115);

    public static readonly Color Good = Color.FromArgb(16, 124, 16);
    public static readonly Color Bad = Color.FromArgb(196, 43, 28);

    /// <summary>The grey of a window's body, below a white band.</summary>
    public static readonly Color Ground = Color.FromArgb(246, 247, 249);

    public static readonly Font Base = new("Segoe UI", 9.5f);
    public static readonly Font Title = new("Segoe UI Semibold", 15f);
    private static readonly Font Heading = new("Segoe UI Semibold", 12f);
    private static readonly Font Strong = new("Segoe UI Semibold", 9.5f);

    /// <summary>The font and ground of every window; call it before the controls are laid out.</summary>
    public static void Apply(Form form)
    {
        form.Font = Base;
        form.BackColor = Ground;
    }

    /// <summary>A text box across its column; the name is what a screen reader says for it.</summary>
    public static TextBox Input(string name) => new()
    {
        AccessibleName = name,
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        Margin = new Padding(3, 2, 3, 6),
    };

    /// <summary>The one button of a view that does its job.</summary>
    public static Button Primary(string text)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            BackColor = Accent,
            ForeColor = Color.White,
            Font = Strong,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(12, 4, 12, 4),
            UseVisualStyleBackColor = false,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>An ordinary button beside a primary one.</summary>
    public static Button Secondary(string text) => new() { Text = text, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };

    public static LinkLabel Link(string text) => new()
    {
        Text = text,
        AutoSize = true,
        LinkColor = Accent,
        ActiveLinkColor = Accent,
        LinkBehavior = LinkBehavior.HoverUnderline,
        Margin = new Padding(3, 8, 3, 0),
    };

    /// <summary>The line that reports a request's outcome; hidden until <see cref="ShowResult"/>.</summary>
    public static Label Result(int width) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(width, 0),
        Margin = new Padding(3, 8, 3, 0),
        Visible = false,
    };

    /// <summary>Shows the text as it came: green when it worked, red when not, grey (null) while it runs.</summary>
    public static void ShowResult(Label label, bool? ok, string text)
    {
        label.Text = text;
        label.ForeColor = ok switch { true => Good, false => Bad, null => Muted };
        label.Visible = true;
    }

    public static Control Heading2(string text) => new Label
    {
        Text = text,
        AutoSize = true,
        Font = Heading,
        ForeColor = Color.FromArgb(32, 36, 42),
        Margin = new Padding(0, 4, 0, 6),
    };

    public static Control Hint(string text, int width) => new Label
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(width, 0),
        ForeColor = Muted,
        Margin = new Padding(0, 0, 0, 8),
    };

    public static Control FieldLabel(string text) => new Label
    {
        Text = text,
        AutoSize = true,
        Font = Strong,
        Margin = new Padding(3, 6, 3, 2),
    };

    /// <summary>Pixels at 100% scaling turned into the control's own, for sizes set by hand.</summary>
    public static int Px(Control control, int pixels) => control.LogicalToDeviceUnits(pixels);

    /// <summary>A round dot of the colour, the size of a menu image.</summary>
    public static Image DotImage(Color color)
    {
        var bitmap = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 3, 3, 10, 10);
        return bitmap;
    }

    /// <summary>Opens the Valralin website in the browser; says so when it cannot.</summary>
    public static void OpenValralin(IWin32Window? owner, string url)
    {
        // The service sends only http(s) addresses; an empty one fails here like any other.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(owner, "The Valralin website could not be opened: " + ex.Message, "Valralin TallySync",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
