/*
 * Runs the account dialog as four views (sign in, forgot password, create account and set a new
 * password) held in one scrolling body under a white brand band, with only one view visible at a
 * time. ShowView switches the visible view and sets the Enter button, window title and subtitle to
 * match, then resizes the dialog through FitHeight. Each async handler checks its inputs locally,
 * disables every input through SetBusy while it awaits ServiceClient, and then shows the server's
 * message. A sign-in flagged MustChangePassword goes to the set-password view. A successful
 * password change or sign-up goes back to sign-in. Only a plain successful sign-in closes the
 * dialog with DialogResult.OK.
 */
using System.Runtime.Versioning;
using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tray;

/// <summary>Account dialog: sign in, forgot password or create an account. Returns true when signed in.</summary>
[SupportedOSPlatform("windows")]
internal sealed class LoginForm : Form
{
    /// <summary>The Valralin crest.</summary>
    private static readonly Image Logo = LoadLogo();

    /// <summary>
    /// Sign-in view controls; _email is prefilled from ServiceClient.LastEmail and seeds the reset
    /// email when the forgot view opens empty.
    /// </summary>
    private readonly TextBox _email;
    private readonly TextBox _password;
    private readonly CheckBox _showPassword;
    private readonly Button _signIn;
    private readonly LinkLabel _forgotLink;
    private readonly Label _signInResult;

    /// <summary>
    /// Forgot-password view controls; _resetResult is hidden on each entry to the view.
    /// </summary>
    private readonly TextBox _resetEmail;
    private readonly Button _sendLink;
    private readonly LinkLabel _backLink;
    private readonly Label _resetResult;

    /// <summary>
    /// Account creation view controls; their trimmed texts become the SignupDto sent by
    /// CreateAccountAsync.
    /// </summary>
    private readonly TextBox _suCompany;
    private readonly TextBox _suFirst;
    private readonly TextBox _suLast;
    private readonly TextBox _suEmail;
    private readonly Button _create;
    private readonly LinkLabel _createLink;
    private readonly LinkLabel _haveAccountLink;
    private readonly Label _signupResult;

    /// <summary>
    /// Set-password view controls; both boxes are cleared and masked again each time ShowView opens
    /// this view.
    /// </summary>
    private readonly TextBox _newPassword;
    private readonly TextBox _confirmPassword;
    private readonly CheckBox _showNewPassword;
    private readonly Button _setPassword;
    private readonly LinkLabel _cancelChangeLink;
    private readonly Label _changeResult;

    /// <summary>Mirror of the server's rule; the dialog checks first, the server re-checks.</summary>
    private const int MinimumPasswordLength = 8;

    /// <summary>
    /// Holds all four views; AutoScroll lets a view taller than FitHeight's maximum scroll instead
    /// of being cut off.
    /// </summary>
    private readonly Panel _body;
    /// <summary>
    /// Assigned in the constructor after the views are built; FitHeight reads its height.
    /// </summary>
    private Panel _brand;
    private const int BrandHeight = 112;

    /// <summary>Subtitle under "Valralin TallySync" whose caption follows the view.</summary>
    private readonly Label _brandLine;
    /// <summary>
    /// Each view is a Wrap panel; ShowView sets all four Visible flags, so at most one is shown,
    /// and FitHeight measures the shown one.
    /// </summary>
    private readonly Panel _signInView;
    private readonly Panel _forgotView;
    private readonly Panel _signupView;
    private readonly Panel _changeView;

    public LoginForm()
    {
        _email = Ui.Input("Email");
        _password = Ui.Input("Password");
        _showPassword = new CheckBox { Text = "Show password", AutoSize = true, Margin = new Padding(4, 4, 0, 0) };
        _signIn = Ui.Primary("Sign in");
        _forgotLink = Ui.Link("Forgot password?");
        _signInResult = Ui.Result(384);

        _resetEmail = Ui.Input("Email");
        _sendLink = Ui.Primary("Send reset link");
        _backLink = Ui.Link("Back to sign in");
        _resetResult = Ui.Result(384);

        _suCompany = Ui.Input("Company name");
        _suFirst = Ui.Input("First name");
        _suLast = Ui.Input("Last name");
        _suEmail = Ui.Input("Email");
        _create = Ui.Primary("Create account");
        _createLink = Ui.Link("New to Valralin? Create an account");
        _haveAccountLink = Ui.Link("Already have an account? Sign in");
        _signupResult = Ui.Result(384);

        _newPassword = Ui.Input("New password");
        _confirmPassword = Ui.Input("Confirm new password");
        _showNewPassword = new CheckBox { Text = "Show passwords", AutoSize = true, Margin = new Padding(4, 4, 0, 0) };
        _setPassword = Ui.Primary("Set new password");
        _cancelChangeLink = Ui.Link("Back to sign in");
        _changeResult = Ui.Result(384);

        _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

        _brandLine = new Label
        {
            Text = "Sign in with your Valralin account",
            AutoSize = true,
            Margin = new Padding(2, 2, 0, 0),
            ForeColor = Ui.Muted,
            Font = Ui.Base,
        };

        // Layout is suspended while controls are built and added, then ResumeLayout(false) and
        // PerformLayout run one layout pass at the end.
        SuspendLayout();

        // Crisp at the real Windows scale; the form is scaled with the display.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;

        // Called before the explicit settings below, so those settings win for any property both
        // touch.
        Ui.Apply(this);
        Text = "Valralin TallySync – Sign in";
        Icon = TrayIcons.App;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = true;
        // Design size at 96 DPI; FitHeight later replaces the height but keeps the width.
        ClientSize = new Size(448, 480);
        MinimumSize = new Size(400, 360);
        ShowInTaskbar = true;

        _password.UseSystemPasswordChar = true;
        _newPassword.UseSystemPasswordChar = _confirmPassword.UseSystemPasswordChar = true;
        _email.PlaceholderText = "you@company.com";
        _resetEmail.PlaceholderText = "you@company.com";
        _suEmail.PlaceholderText = "you@company.com";
        // The four primary buttons get the same docking, 16-pixel top margin and 40-pixel minimum
        // height.
        foreach (var button in new[] { _signIn, _sendLink, _create, _setPassword })
        {
            button.Dock = DockStyle.Top;
            button.Margin = new Padding(3, 16, 3, 0);
            button.MinimumSize = new Size(0, 40);
        }

        // View heights differ; the dialog resizes to fit whichever is shown, see FitHeight below.
        _signInView = BuildSignIn();
        _forgotView = BuildForgot();
        _signupView = BuildSignup();
        _changeView = BuildChangePassword();
        // Only the sign-in view starts visible, matching the initial AcceptButton, title and
        // subtitle.
        _forgotView.Visible = _signupView.Visible = _changeView.Visible = false;

        _body.Padding = new Padding(28, 20, 28, 20);
        _body.Controls.Add(_changeView);
        _body.Controls.Add(_signupView);
        _body.Controls.Add(_forgotView);
        _body.Controls.Add(_signInView);
        Controls.Add(_body);

        // The brand band is added after the body, and the body is then brought to the front. The
        // fill-docked body is therefore laid out after the top-docked band and takes only the
        // space below it.
        _brand = BuildBrand();
        Controls.Add(_brand);
        _body.BringToFront();

        ResumeLayout(false);
        PerformLayout();

        // Enter submits sign-in at first; ShowView swaps this button whenever the view changes.
        AcceptButton = _signIn;
        // Unticking the box masks the password again.
        _showPassword.CheckedChanged += (_, _) => _password.UseSystemPasswordChar = !_showPassword.Checked;
        // Each button awaits its handler; all inputs are disabled through SetBusy during the call,
        // so a second click cannot start another request.
        _signIn.Click += async (_, _) => await SignInAsync();
        _sendLink.Click += async (_, _) => await SendResetLinkAsync();
        _create.Click += async (_, _) => await CreateAccountAsync();
        _setPassword.Click += async (_, _) => await SetNewPasswordAsync();
        _showNewPassword.CheckedChanged += (_, _) =>
            _newPassword.UseSystemPasswordChar = _confirmPassword.UseSystemPasswordChar = !_showNewPassword.Checked;
        _cancelChangeLink.LinkClicked += (_, _) => ShowView(View.SignIn);
        _forgotLink.LinkClicked += (_, _) => ShowView(View.Forgot);
        _backLink.LinkClicked += (_, _) => ShowView(View.SignIn);
        _createLink.LinkClicked += (_, _) => ShowView(View.Signup);
        _haveAccountLink.LinkClicked += (_, _) => ShowView(View.SignIn);
        // ServiceClient.LastEmail is written only after a successful sign-in in SignInAsync.
        _email.Text = ServiceClient.LastEmail;

        // Sizing waits for Shown so it measures the form as displayed. Focus goes to the email box
        // when it is empty, otherwise straight to the password.
        Shown += (_, _) =>
        {
            FitHeight();
            (_email.Text.Length == 0 ? _email : _password).Focus();
        };
    }

    /// <summary>A white band across the top with the crest and the brand word.</summary>
    private Panel BuildBrand()
    {
        // BrandHeight is 112 at 96 DPI; FitHeight counts the band's actual height.
        var panel = new Panel { Dock = DockStyle.Top, Height = BrandHeight, BackColor = Color.White };

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(24, 12, 24, 12),
        };

        // The logo has a white ground, so it sits directly on the band.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.White,
        };
        // Column 0 is a fixed 92 pixels for the crest and column 1 takes the rest; Zoom keeps the
        // crest's aspect ratio inside its cell.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var logo = new PictureBox
        {
            Image = Logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 12, 0),
            AccessibleName = "Valralin logo",
            AccessibleRole = AccessibleRole.Graphic,
        };
        layout.Controls.Add(logo, 0, 0);

        // An auto-sized table anchored only to the left, so it stays at its natural height and is
        // centred vertically in the row.
        var text = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Anchor = AnchorStyles.Left,
            BackColor = Color.White,
            Margin = new Padding(0),
        };
        // Title line above _brandLine, whose text ShowView rewrites for each view.
        text.Controls.Add(new Label
        {
            Text = "Valralin TallySync",
            AutoSize = true,
            ForeColor = Ui.Accent,
            Font = Ui.Title,
            Margin = new Padding(0),
        });
        text.Controls.Add(_brandLine);

        layout.Controls.Add(text, 1, 0);
        content.Controls.Add(layout);
        panel.Controls.Add(content);

        // The edge where the white band meets the grey body.
        panel.Controls.Add(new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 1,
            BackColor = Color.FromArgb(225, 228, 233),
        });

        return panel;
    }

    /// <summary>
    /// Returns null when the embedded resource is missing, and the picture box then shows no image.
    /// </summary>
    private static Image? LoadLogo()
    {
        // The manifest resource name must match exactly, including any namespace prefix the build
        // gives it.
        using var source = typeof(LoginForm).Assembly.GetManifestResourceStream("valralin-logo.png");
        if (source is null)
        {
            return null;
        }

        // Copy it - the caller keeps it for a picture box that outlives this method.
        using var decoded = Image.FromStream(source);
        // An Image read from a stream needs that stream for its lifetime; the Bitmap copy has no
        // such tie, so disposing the stream and the decoded image is fine.
        return new Bitmap(decoded);
    }

    /// <summary>
    /// Every input spans the dialog, so a view never distorts with the width.
    /// More rows than the dialog allows scroll in the body.
    /// </summary>
    private static TableLayoutPanel Stack()
    {
        // One auto-sized column whose height grows and shrinks with its rows; each caller adds the
        // 100% column style.
        return new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Margin = new Padding(0),
        };
    }

    /// <summary>
    /// With one column, each added control becomes the next row, so the order of the Add calls is
    /// the top-to-bottom order on screen.
    /// </summary>
    private Panel BuildSignIn()
    {
        var stack = Stack();
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        stack.Controls.Add(Ui.Heading2("Sign in"));
        stack.Controls.Add(Ui.Hint(
            "Syncing runs only while an Valralin account with a valid licence is signed in on this PC.", 380));
        stack.Controls.Add(Ui.FieldLabel("Email"));
        stack.Controls.Add(_email);
        stack.Controls.Add(Ui.FieldLabel("Password"));
        stack.Controls.Add(_password);
        stack.Controls.Add(_showPassword);
        stack.Controls.Add(_signIn);
        stack.Controls.Add(_signInResult);
        stack.Controls.Add(_forgotLink);
        stack.Controls.Add(_createLink);
        return Wrap(stack);
    }

    /// <summary>
    /// Same stacking as the sign-in view; the four fields appear in the order CreateAccountAsync
    /// checks them.
    /// </summary>
    private Panel BuildSignup()
    {
        var stack = Stack();
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        stack.Controls.Add(Ui.Heading2("Create an account"));
        stack.Controls.Add(Ui.Hint(
            "Registers your company with Valralin and makes you its first user. We email you a verification link, then a temporary password to sign in with.",
            380));
        stack.Controls.Add(Ui.FieldLabel("Company name"));
        stack.Controls.Add(_suCompany);
        stack.Controls.Add(Ui.FieldLabel("First name"));
        stack.Controls.Add(_suFirst);
        stack.Controls.Add(Ui.FieldLabel("Last name"));
        stack.Controls.Add(_suLast);
        stack.Controls.Add(Ui.FieldLabel("Email"));
        stack.Controls.Add(_suEmail);
        stack.Controls.Add(_create);
        stack.Controls.Add(_signupResult);
        stack.Controls.Add(_haveAccountLink);
        return Wrap(stack);
    }

    /// <summary>
    /// The hint builds in MinimumPasswordLength, so its text stays in step with the check in
    /// SetNewPasswordAsync.
    /// </summary>
    private Panel BuildChangePassword()
    {
        var stack = Stack();
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        stack.Controls.Add(Ui.Heading2("Set a new password"));
        stack.Controls.Add(Ui.Hint(
            "This is your first sign-in. Replace the temporary password with one of your own " +
            $"(at least {MinimumPasswordLength} characters). You then sign in with the new password.", 380));
        stack.Controls.Add(Ui.FieldLabel("New password"));
        stack.Controls.Add(_newPassword);
        stack.Controls.Add(Ui.FieldLabel("Confirm new password"));
        stack.Controls.Add(_confirmPassword);
        stack.Controls.Add(_showNewPassword);
        stack.Controls.Add(_setPassword);
        stack.Controls.Add(_changeResult);
        stack.Controls.Add(_cancelChangeLink);
        return Wrap(stack);
    }

    /// <summary>
    /// Same stacking as the other views; _resetEmail may be prefilled by ShowView.
    /// </summary>
    private Panel BuildForgot()
    {
        var stack = Stack();
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        stack.Controls.Add(Ui.Heading2("Reset your password"));
        stack.Controls.Add(Ui.Hint(
            "Enter your account's email. We'll send a link to set a new password; it is valid for 15 minutes. Then come back and sign in with the new password.",
            380));
        stack.Controls.Add(Ui.FieldLabel("Email"));
        stack.Controls.Add(_resetEmail);
        stack.Controls.Add(_sendLink);
        stack.Controls.Add(_resetResult);
        stack.Controls.Add(_backLink);
        return Wrap(stack);
    }

    /// <summary>
    /// The auto-sized wrapper is the panel that ShowView hides or shows and that FitHeight measures
    /// through PreferredSize.
    /// </summary>
    private static Panel Wrap(TableLayoutPanel stack)
    {
        var panel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        panel.Controls.Add(stack);
        return panel;
    }

    /// <summary>
    /// Sets the client height to band height plus body padding (20 + 20 = 40) plus the view's
    /// preferred height plus the Ui.Px(this, 64) term. For example, a band of 112, padding of 40, a
    /// view of 300 and a term of 64 give 516. The result is capped by the screen.
    /// </summary>
    private void FitHeight()
    {
        // Checks signup, forgot and change in that order and falls back to the sign-in view,
        // including when none is visible.
        var view = _signupView.Visible ? _signupView
            : _forgotView.Visible ? _forgotView
            : _changeView.Visible ? _changeView
            : _signInView;

        var wanted = (_brand?.Height ?? Ui.Px(this, BrandHeight))
            + _body.Padding.Vertical
            + view.PreferredSize.Height + Ui.Px(this, 64);

        // Large scaling on a small screen: the body then scrolls.
        var maximum = Screen.FromControl(this).WorkingArea.Height - 40 - (Height - ClientSize.Height);
        // Only the height changes, so a width the user has resized to is kept.
        ClientSize = new Size(ClientSize.Width, Math.Min(wanted, maximum));
    }

    private enum View
    {
        SignIn,
        Forgot,
        Signup,
        ChangePassword,
    }

    /// <summary>
    /// Sets visibility before FitHeight so the new view is measured. The per-view steps run last,
    /// so focus lands on a laid-out control.
    /// </summary>
    private void ShowView(View view)
    {
        _signInView.Visible = view == View.SignIn;
        _forgotView.Visible = view == View.Forgot;
        _signupView.Visible = view == View.Signup;
        _changeView.Visible = view == View.ChangePassword;
        AcceptButton = view switch
        {
            View.Forgot => _sendLink,
            View.Signup => _create,
            View.ChangePassword => _setPassword,
            _ => _signIn,
        };
        Text = view switch
        {
            View.Forgot => "Valralin TallySync – Reset password",
            View.Signup => "Valralin TallySync – Create an account",
            View.ChangePassword => "Valralin TallySync – Set a new password",
            _ => "Valralin TallySync – Sign in",
        };
        _brandLine.Text = view switch
        {
            View.Forgot => "Reset the password of your Valralin account",
            View.Signup => "Create your Valralin account",
            View.ChangePassword => "Set a new password for your Valralin account",
            _ => "Sign in with your Valralin account",
        };

        FitHeight();

        switch (view)
        {
            case View.Forgot:
                // Copies the sign-in email only when the reset box is empty, so an address typed
                // on an earlier visit is kept.
                if (_resetEmail.Text.Length == 0)
                {
                    _resetEmail.Text = _email.Text;
                }

                // Hides any result left over from an earlier request on this view.
                _resetResult.Visible = false;
                _resetEmail.Focus();
                break;
            case View.Signup:
                _signupResult.Visible = false;
                _suCompany.Focus();
                break;
            case View.ChangePassword:
                // Each entry starts with empty, masked boxes and no old message.
                _newPassword.Clear();
                _confirmPassword.Clear();
                _showNewPassword.Checked = false;
                _changeResult.Visible = false;
                _newPassword.Focus();
                break;
            default:
                _email.Focus();
                break;
        }
    }

    private async Task SignInAsync()
    {
        // The email is trimmed, but the password is checked and sent as typed.
        var email = _email.Text.Trim();
        if (email.Length == 0 || _password.Text.Length == 0)
        {
            Ui.ShowResult(_signInResult, ok: false, "Enter your email and password.");
            return;
        }

        // The busy state is set and cleared around the await, so the button text returns to "Sign
        // in" whether the login failed or not.
        SetBusy(true, _signIn, "Signing in...");
        Ui.ShowResult(_signInResult, ok: null, "Signing in...");
        // response is read only on success, for its MustChangePassword flag.
        var (signedIn, message, response) = await ServiceClient.LoginAsync(email, _password.Text);
        SetBusy(false, _signIn, "Sign in");

        if (!signedIn)
        {
            Ui.ShowResult(_signInResult, ok: false, message);
            // Selecting the whole password lets the user overwrite it right away.
            _password.SelectAll();
            _password.Focus();
            return;
        }

        // The password box is cleared and the email is recorded only after a successful sign-in.
        _password.Clear();
        ServiceClient.LastEmail = email;

        // The account password is still the temporary one: ask for a new password first.
        if (response?.MustChangePassword == true)
        {
            // DialogResult is left unset so the dialog stays open; a null response counts as no
            // change needed and closes the dialog.
            _signInResult.Visible = false;
            ShowView(View.ChangePassword);
            return;
        }

        // Setting OK before Close gives the caller a signed-in result.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Checks length first (7 characters fails, 8 passes), then that both boxes match. Both texts
    /// are then sent, and the server checks them again.
    /// </summary>
    private async Task SetNewPasswordAsync()
    {
        if (_newPassword.Text.Length < MinimumPasswordLength)
        {
            Ui.ShowResult(_changeResult, ok: false,
                $"The new password must be at least {MinimumPasswordLength} characters.");
            _newPassword.Focus();
            return;
        }

        if (_newPassword.Text != _confirmPassword.Text)
        {
            Ui.ShowResult(_changeResult, ok: false, "The two passwords do not match.");
            _confirmPassword.SelectAll();
            _confirmPassword.Focus();
            return;
        }

        // Both password boxes keep their text during the call, since they are read again after it.
        SetBusy(true, _setPassword, "Saving...");
        Ui.ShowResult(_changeResult, ok: null, "Setting your new password...");
        var (changed, message, _) = await ServiceClient.ChangePasswordAsync(_newPassword.Text, _confirmPassword.Text);
        SetBusy(false, _setPassword, "Set new password");

        // On failure the typed passwords stay in place so the user can correct them.
        if (!changed)
        {
            Ui.ShowResult(_changeResult, ok: false, message);
            return;
        }

        // A successful change does not close the dialog: all password boxes are cleared and the
        // user signs in again with the new password, with the server's message shown as a success
        // on the sign-in view.
        _newPassword.Clear();
        _confirmPassword.Clear();
        _password.Clear();
        ShowView(View.SignIn);
        Ui.ShowResult(_signInResult, ok: true, message);
        _password.Focus();
    }

    /// <summary>
    /// Only rejects an empty email. Unlike the other handlers, no pending message is shown while
    /// the request runs, and the server's result is shown as success or failure.
    /// </summary>
    private async Task SendResetLinkAsync()
    {
        var email = _resetEmail.Text.Trim();
        if (email.Length == 0)
        {
            Ui.ShowResult(_resetResult, ok: false, "Enter your email.");
            return;
        }

        SetBusy(true, _sendLink, "Sending...");
        var (ok, message, _) = await ServiceClient.ForgotPasswordAsync(email);
        SetBusy(false, _sendLink, "Send reset link");
        Ui.ShowResult(_resetResult, ok, message);
    }

    /// <summary>
    /// Trims all four fields into a SignupDto before checking them, so a field holding only spaces
    /// counts as empty.
    /// </summary>
    private async Task CreateAccountAsync()
    {
        var signup = new SignupDto
        {
            CompanyName = _suCompany.Text.Trim(),
            FirstName = _suFirst.Text.Trim(),
            LastName = _suLast.Text.Trim(),
            Email = _suEmail.Text.Trim(),
        };

        if (signup.CompanyName.Length == 0 || signup.FirstName.Length == 0
            || signup.LastName.Length == 0 || signup.Email.Length == 0)
        {
            Ui.ShowResult(_signupResult, ok: false, "Fill in all four fields.");
            return;
        }

        // The busy state covers every view's inputs, including the links back to sign-in.
        SetBusy(true, _create, "Creating account...");
        Ui.ShowResult(_signupResult, ok: null, "Creating your account...");
        var (ok, message, _) = await ServiceClient.SignupAsync(signup);
        SetBusy(false, _create, "Create account");

        // On failure the typed fields are kept for another attempt.
        if (!ok)
        {
            Ui.ShowResult(_signupResult, ok: false, message);
            return;
        }

        // Registered - now sign in with the temporary password.
        _email.Text = signup.Email;
        // The registered email is placed in the sign-in box and the password is cleared, ready for
        // the temporary password that follows the verification link.
        _password.Clear();
        ShowView(View.SignIn);
        Ui.ShowResult(_signInResult, ok: true, message);
        _password.Focus();
    }

    /// <summary>
    /// Sets the wait cursor and the calling button's caption, then enables or disables the 20
    /// listed controls across all four views, not only the visible one. Result labels are left as
    /// they are so messages stay readable.
    /// </summary>
    private void SetBusy(bool busy, Button button, string text)
    {
        UseWaitCursor = busy;
        button.Text = text;
        foreach (Control control in new Control[]
        {
            _email, _password, _showPassword, _signIn, _forgotLink, _createLink,
            _resetEmail, _sendLink, _backLink,
            _suCompany, _suFirst, _suLast, _suEmail, _create, _haveAccountLink,
            _newPassword, _confirmPassword, _showNewPassword, _setPassword, _cancelChangeLink,
        })
        {
            // Disabling while busy and re-enabling afterwards both pass through this single
            // assignment.
            control.Enabled = !busy;
        }
    }
}
