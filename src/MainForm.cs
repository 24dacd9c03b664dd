/*
 * Runs the launcher window from startup to game launch. On load it fetches the update server's
 * manifest. It then either replaces its own executable and relaunches, or downloads the planned
 * game files with a progress report, and enables Play once the game executable exists. Play writes
 * the game config, starts the game process and exits. Two overlay cards register accounts and
 * change passwords through a long-lived HttpClient that the news fetch also uses. A single mode
 * field decides what is visible, and every view switch goes through SetMode so the news card and
 * painted wordmark stay in step. Without autoStart the window never activates, does no network
 * work, and ApplyRenderState fills it with fixed sample content for CaptureBitmap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using CombatArms.Launcher.Core;
using CombatArms.Launcher.UI;

namespace CombatArms.Launcher
{
    /// <summary>
    /// Launcher window: painted backdrop with the wordmark and left-aligned controls.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Timeout for both the long-lived account and news client and the client created for each
        /// startup update check.
        /// </summary>
        private const int NetworkTimeoutSeconds = 10;
        /// <summary>
        /// With AutoScaleDimensions at 96 these are pixel sizes at 100% scaling, and every control
        /// position below is laid out against this 960 by 600 client area.
        /// </summary>
        private const int WindowWidth = 960;
        private const int WindowHeight = 600;
        /// <summary>
        /// Used as an x offset for the left column and the wordmark, and as a y offset for the news
        /// card and the news box inside it.
        /// </summary>
        private const int EdgeMargin = 40;

        private readonly string _gameRoot;
        private readonly LauncherConfig _config;
        /// <summary>
        /// Owned by the form and released in Dispose; the update check uses its own client instead.
        /// </summary>
        private readonly HttpClient _accountHttp;
        /// <summary>
        /// Set when the form is built without autoStart, and read by ShowWithoutActivation and
        /// CreateParams so the window never takes focus.
        /// </summary>
        private readonly bool _offscreenPreviewMode;

        private enum PanelMode { Main, CreateAccount, ChangePassword }
        /// <summary>
        /// Read by UpdateNewsVisibility, so it has to be assigned before that call, which is the
        /// order SetMode keeps.
        /// </summary>
        private PanelMode _mode = PanelMode.Main;
        /// <summary>
        /// Null or empty keeps the news card hidden even in Main mode.
        /// </summary>
        private string _newsText;

        private RootSurface _root;
        private Label _status;
        private StyledProgressBar _progress;
        private AccentButton _play;
        private Label _version;

        // Account panel controls (created in BuildCreateAccountCard and BuildChangePasswordCard)
        private LinkText _createAccountLink;
        private LinkText _changePasswordLink;
        private CardPanel _newsCard;
        private RichTextBox _newsBox;

        private CardPanel _createCard;
        private DarkField _caLogin, _caPassword, _caConfirm, _caInvite;
        private Label _caMessage;
        private AccentButton _caSubmit;

        private CardPanel _changeCard;
        private DarkField _cpLogin, _cpCurrent, _cpNew, _cpConfirm;
        private Label _cpMessage;
        private AccentButton _cpSubmit;

        public MainForm(string gameRoot, LauncherConfig config)
            : this(gameRoot, config, true)
        {
        }

        /// <summary>
        /// Only these are toggled directly by SetMode; the news card stays out of the list because
        /// its visibility also depends on whether news text exists.
        /// </summary>
        private readonly List<Control> _mainControls = new List<Control>();

        /// <summary>
        /// With autoStart false the Load handler is never attached, so no news fetch, update check
        /// or self-update runs, and the window is marked as non-activating.
        /// </summary>
        internal MainForm(string gameRoot, LauncherConfig config, bool autoStart)
        {
            _gameRoot = gameRoot;
            _config = config;
            _accountHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(NetworkTimeoutSeconds) };
            _offscreenPreviewMode = !autoStart;

            // The form paints itself entirely and double-buffers, which avoids flicker behind the
            // painted backdrop.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            DoubleBuffered = true;

            Text = "Combat Arms";
            // A failed icon extraction is ignored and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(WindowWidth, WindowHeight);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.Black;

            _root = new RootSurface { Dock = DockStyle.Fill };
            Controls.Add(_root);

            // All three builders must run before SetMode, which reads both cards and the main
            // controls list.
            BuildMainPanel();
            BuildCreateAccountCard();
            BuildChangePasswordCard();

            // Sets the wordmark and news card state as well as control visibility, so the first
            // paint already matches Main mode.
            SetMode(PanelMode.Main);

            if (autoStart)
            {
                // Errors thrown by StartupAsync are caught inside this async handler so they never
                // leave the event; the message goes to the status line and Play depends only on
                // whether the game executable exists.
                Load += async delegate
                {
                    // Not awaited, so the update check starts at once while the news request runs
                    // alongside it on the UI context.
                    _ = LoadNewsAsync();
                    try { await StartupAsync(); }
                    catch (Exception ex)
                    {
                        SetStatus("Update failed (" + ex.Message + ")");
                        _play.Enabled = EngineLauncher.ExistsIn(_gameRoot);
                    }
                };
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the account client is released here; the update client is disposed by its own
            // using block.
            if (disposing) _accountHttp.Dispose();
            base.Dispose(disposing);
        }

        protected override bool ShowWithoutActivation
        {
            // A preview window is shown without activation regardless of the base setting.
            get { return _offscreenPreviewMode || base.ShowWithoutActivation; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Only the preview form gets the extended style; a normal launcher window
                // activates as usual.
                if (_offscreenPreviewMode)
                {
                    cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
                }
                return cp;
            }
        }

        internal Bitmap CaptureBitmap()
        {
            // The bitmap matches the root surface's current size, and a new one is returned on
            // every call.
            Bitmap bitmap = new Bitmap(_root.Width, _root.Height);
            _root.DrawToBitmap(bitmap, new Rectangle(Point.Empty, _root.Size));
            // Mono's DrawToBitmap paints the control alone, without its children: draw them too there.
            if (Type.GetType("Mono.Runtime") != null) DrawChildren(_root, bitmap, Point.Empty);
            return bitmap;
        }

        /// <summary>
        /// Depth-first: each visible child is drawn at an offset accumulated from its parents, then
        /// its own children are drawn over it. A hidden control skips its whole subtree.
        /// </summary>
        private static void DrawChildren(Control parent, Bitmap bitmap, Point offset)
        {
            // Controls[0] is on top, so the last child is drawn first.
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control child = parent.Controls[i];
                if (!child.Visible) continue;
                // Child positions are relative to their parent, so the parent's offset is added;
                // the news box at (16, 40) inside the card at (596, 40) lands at (612, 80).
                Point at = new Point(offset.X + child.Left, offset.Y + child.Top);
                child.DrawToBitmap(bitmap, new Rectangle(at, child.Size));
                DrawChildren(child, bitmap, at);
            }
        }

        /// <summary>
        /// Fixed pixel layout: status at y 448, progress bar at 484, version at 508, links at 536.
        /// The 656-wide status and progress rows end at x 696, leaving a gap before the Play
        /// button, which spans x 720 to 920.
        /// </summary>
        private void BuildMainPanel()
        {
            _status = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextPrimary,
                Font = new Font("Segoe UI", 10.5f),
                Location = new Point(EdgeMargin, 448),
                Size = new Size(656, 28),
                Text = "Starting..."
            };

            // Value is set as a percentage by the download progress handler and reset to 0 when
            // startup ends.
            _progress = new StyledProgressBar { Location = new Point(EdgeMargin, 484), Size = new Size(656, 14) };

            _version = new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextSecondary,
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(EdgeMargin, 508),
                Text = string.Empty
            };

            _createAccountLink = new LinkText { Text = "Create account", Location = new Point(EdgeMargin, 536) };
            // These links only switch mode; the card contents are whatever was left there, since
            // each card is cleared only on cancel or success.
            _createAccountLink.Click += delegate { SetMode(PanelMode.CreateAccount); };

            _changePasswordLink = new LinkText { Text = "Change password", Location = new Point(220, 536) };
            _changePasswordLink.Click += delegate { SetMode(PanelMode.ChangePassword); };

            // Play stays disabled until a startup path or ApplyRenderState enables it.
            _play = new AccentButton { Text = "PLAY", Enabled = false, Location = new Point(720, 506), Size = new Size(200, 54) };
            _play.Click += PlayClicked;

            // News card in the upper part of the right side of the window.
            _newsCard = new CardPanel
            {
                Location = new Point(596, EdgeMargin),
                Size = new Size(324, 260),
                Visible = false
            };
            Label newsHeading = new Label
            {
                Text = "NEWS",
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextSecondary,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                Location = new Point(18, 14)
            };
            // Sized to the card minus 16 pixels on each side and 40 on top plus 16 below: 324 - 32
            // = 292 wide and 260 - 56 = 204 tall.
            _newsBox = new RichTextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.PanelDark,
                ForeColor = Theme.TextSecondary,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(16, EdgeMargin),
                Size = new Size(_newsCard.Width - 32, _newsCard.Height - 56)
            };
            // The heading and box live inside the card, so hiding the card hides both.
            _newsCard.Controls.Add(newsHeading);
            _newsCard.Controls.Add(_newsBox);

            _root.Controls.Add(_status);
            _root.Controls.Add(_progress);
            _root.Controls.Add(_version);
            _root.Controls.Add(_createAccountLink);
            _root.Controls.Add(_changePasswordLink);
            _root.Controls.Add(_play);
            _root.Controls.Add(_newsCard);

            // The news card is left out of this list on purpose; see _mainControls.
            _mainControls.Add(_status);
            _mainControls.Add(_progress);
            _mainControls.Add(_version);
            _mainControls.Add(_createAccountLink);
            _mainControls.Add(_changePasswordLink);
            _mainControls.Add(_play);
        }

        private void BuildCreateAccountCard()
        {
            // The height of 100 is temporary; it is replaced once the last button's position is
            // known.
            _createCard = new CardPanel { Location = new Point(250, 50), Size = new Size(460, 100), Visible = false };

            Label heading = new Label
            {
                Text = "Create Account",
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextPrimary,
                Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
                Location = new Point(28, 22)
            };
            _createCard.Controls.Add(heading);

            // Running y position, which each AddField call moves below the field it adds.
            int y = heading.Bottom + 22;
            _caLogin = AddField(_createCard, ref y, "Login (3-20 letters, digits, underscore)", false, 404);
            _caPassword = AddField(_createCard, ref y, "Password (8-32 characters)", true, 404);
            _caConfirm = AddField(_createCard, ref y, "Confirm password", true, 404);
            _caInvite = AddField(_createCard, ref y, "Invite code (from the operator)", false, 404);

            // A fixed 34-pixel area for validation and server messages, so the buttons below never
            // shift when text appears.
            _caMessage = new Label
            {
                AutoSize = false,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextError,
                Font = new Font("Segoe UI", 9f),
                Location = new Point(28, y),
                Size = new Size(404, 34)
            };
            _createCard.Controls.Add(_caMessage);
            y += _caMessage.Height + 6;

            _caSubmit = new AccentButton
            {
                Text = "Create Account",
                Location = new Point(28, y),
                Size = new Size(190, 42)
            };
            _caSubmit.Click += CreateAccountSubmitClicked;

            GhostButton caCancel = new GhostButton
            {
                Text = "Cancel",
                Location = new Point(232, y),
                Size = new Size(110, 42)
            };
            // Cancel clears every field and the message, so reopening the card starts empty.
            caCancel.Click += delegate
            {
                ClearCreateAccountFields();
                SetMode(PanelMode.Main);
            };

            _createCard.Controls.Add(_caSubmit);
            _createCard.Controls.Add(caCancel);

            // Bottom of the buttons (y plus their 42-pixel height) plus 26 pixels of padding
            // becomes the card height.
            _createCard.Height = y + 42 + 26;
            _root.Controls.Add(_createCard);
        }

        /// <summary>
        /// Same layout as the create card, with login, current password and two new-password
        /// fields.
        /// </summary>
        private void BuildChangePasswordCard()
        {
            _changeCard = new CardPanel { Location = new Point(250, 50), Size = new Size(460, 100), Visible = false };

            Label heading = new Label
            {
                Text = "Change Password",
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextPrimary,
                Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
                Location = new Point(28, 22)
            };
            _changeCard.Controls.Add(heading);

            int y = heading.Bottom + 22;
            _cpLogin = AddField(_changeCard, ref y, "Login", false, 404);
            _cpCurrent = AddField(_changeCard, ref y, "Current password", true, 404);
            _cpNew = AddField(_changeCard, ref y, "New password (8-32 characters)", true, 404);
            _cpConfirm = AddField(_changeCard, ref y, "Confirm new password", true, 404);

            _cpMessage = new Label
            {
                AutoSize = false,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextError,
                Font = new Font("Segoe UI", 9f),
                Location = new Point(28, y),
                Size = new Size(404, 34)
            };
            _changeCard.Controls.Add(_cpMessage);
            y += _cpMessage.Height + 6;

            _cpSubmit = new AccentButton
            {
                Text = "Change Password",
                Location = new Point(28, y),
                Size = new Size(190, 42)
            };
            _cpSubmit.Click += ChangePasswordSubmitClicked;

            GhostButton cpCancel = new GhostButton
            {
                Text = "Cancel",
                Location = new Point(232, y),
                Size = new Size(110, 42)
            };
            cpCancel.Click += delegate
            {
                ClearChangePasswordFields();
                SetMode(PanelMode.Main);
            };

            _changeCard.Controls.Add(_cpSubmit);
            _changeCard.Controls.Add(cpCancel);

            // Same sizing rule as the create card: the buttons' bottom plus 26 pixels.
            _changeCard.Height = y + 42 + 26;
            _root.Controls.Add(_changeCard);
        }

        /// <summary>
        /// Adds a FieldCaption + DarkField pair to <paramref name="card"/> at the running y position
        /// and advances y past the field plus 16 pixels of spacing.
        /// </summary>
        private static DarkField AddField(CardPanel card, ref int y, string caption, bool password, int width)
        {
            // The caption sits at the card's left inset of 28, and the field starts 4 pixels below
            // the caption's preferred height. Example: with a 17-pixel caption at y, the field is
            // at y + 21 and the next caption at y + 21 + 36 + 16 = y + 73.
            FieldCaption cap = new FieldCaption { Text = caption, Location = new Point(28, y) };
            card.Controls.Add(cap);
            y += cap.PreferredHeight + 4;

            // The boolean chooses a masked password field; the height is fixed at 36 so the step
            // per field is constant.
            DarkField field = new DarkField(password) { Location = new Point(28, y), Size = new Size(width, 36) };
            card.Controls.Add(field);
            y += field.Height + 16;

            return field;
        }

        /// <summary>
        /// Centralized show/hide. Shows exactly one mode's controls; the big wordmark is only
        /// painted on the Main view.
        /// </summary>
        private void SetMode(PanelMode mode)
        {
            _mode = mode;

            // Main controls are shown only for Main; news visibility is then worked out from the
            // new mode.
            foreach (Control c in _mainControls) c.Visible = (mode == PanelMode.Main);
            UpdateNewsVisibility();
            _createCard.Visible = (mode == PanelMode.CreateAccount);
            _changeCard.Visible = (mode == PanelMode.ChangePassword);

            _root.ShowWordmark = (mode == PanelMode.Main);
            // Invalidate(true) also repaints child controls, and Update paints immediately so the
            // wordmark change shows without waiting for the message loop.
            _root.Invalidate(true);
            _root.Update();
        }

        /// <summary>News card visible only on the Main view, and only when there is news text.</summary>
        private void UpdateNewsVisibility()
        {
            _newsCard.Visible = _mode == PanelMode.Main && !string.IsNullOrEmpty(_newsText);
        }

        private void SetStatus(string text, bool success = false)
        {
            // A success flag picks the success colour; any later call without it returns to the
            // primary colour, so a green message lasts only until the next status.
            _status.Text = text;
            _status.ForeColor = success ? Theme.TextSuccess : Theme.TextPrimary;
        }

        /// <summary>Started without awaiting from the Load handler.</summary>
        private async Task LoadNewsAsync()
        {
            // Uses the shared account client and the ClanUrl base address.
            string news = await NewsClient.FetchAsync(_accountHttp, _config.ClanUrl);
            if (IsDisposed) return;  // form closed mid-fetch, don't touch a dead control
            _newsText = news;
            // A null result is shown as empty text, while _newsText stays null so the card remains
            // hidden.
            _newsBox.Text = news ?? string.Empty;
            UpdateNewsVisibility();
        }

        /// <summary>
        /// Login and invite are trimmed but passwords are taken exactly as typed. Local checks run
        /// before any request, and the network call happens only when all of them pass.
        /// </summary>
        private async void CreateAccountSubmitClicked(object sender, EventArgs e)
        {
            string login = _caLogin.Value.Trim();
            string password = _caPassword.Value;
            string confirm = _caConfirm.Value;
            string invite = _caInvite.Value.Trim();

            // The ?? chain returns the first error in order login, password, confirmation, invite;
            // later checks are skipped once one fails.
            string validationError = AccountValidation.ValidateLogin(login)
                                     ?? AccountValidation.ValidatePassword(password)
                                     ?? AccountValidation.ValidateConfirmPassword(password, confirm)
                                     ?? AccountValidation.ValidateInvite(invite);
            if (validationError != null)
            {
                SetAccountMessage(_caMessage, validationError);
                return;
            }

            // Inputs and submit are disabled while the request is pending so a second click cannot
            // send a duplicate. The finally block re-enables them whether RegisterAsync returns or
            // throws.
            SetCreateAccountBusy(true);
            try
            {
                AccountResult result = await AccountClient.RegisterAsync(_accountHttp, _config.ClanUrl, login, password, invite);
                if (result.Success)
                {
                    ClearCreateAccountFields();
                    SetMode(PanelMode.Main);
                    // Success leaves the card and reports on the main status line in the success
                    // colour.
                    SetStatus("Account created — log in with it in the game", true);
                }
                else
                {
                    // On failure the server's message is shown and the fields are kept so the user
                    // can correct them.
                    SetAccountMessage(_caMessage, result.Message);
                }
            }
            finally
            {
                SetCreateAccountBusy(false);
            }
        }

        private void SetCreateAccountBusy(bool busy)
        {
            _caSubmit.Enabled = !busy;
            // The Cancel button is not part of this set, so it stays clickable while a request is
            // pending.
            _caLogin.Enabled = !busy;
            _caPassword.Enabled = !busy;
            _caConfirm.Enabled = !busy;
            _caInvite.Enabled = !busy;
        }

        private void ClearCreateAccountFields()
        {
            _caLogin.Value = string.Empty;
            _caPassword.Value = string.Empty;
            _caConfirm.Value = string.Empty;
            _caInvite.Value = string.Empty;
            _caMessage.Text = string.Empty;
        }

        /// <summary>
        /// Same flow as account creation, with the new password checked by the shared password
        /// rules.
        /// </summary>
        private async void ChangePasswordSubmitClicked(object sender, EventArgs e)
        {
            string login = _cpLogin.Value.Trim();
            string current = _cpCurrent.Value;
            string newPassword = _cpNew.Value;
            string confirm = _cpConfirm.Value;

            string validationError = AccountValidation.ValidateLogin(login)
                                     ?? AccountValidation.ValidatePassword(newPassword)
                                     ?? AccountValidation.ValidateConfirmPassword(newPassword, confirm);
            // The current password only has to be non-empty, and its message appears only after
            // the other checks pass.
            if (validationError == null && string.IsNullOrEmpty(current)) validationError = "Enter your current password.";
            if (validationError != null)
            {
                SetAccountMessage(_cpMessage, validationError);
                return;
            }

            SetChangePasswordBusy(true);
            try
            {
                // The current password is sent untrimmed, as are both new-password fields.
                AccountResult result = await AccountClient.ChangePasswordAsync(_accountHttp, _config.ClanUrl, login, current, newPassword);
                if (result.Success)
                {
                    ClearChangePasswordFields();
                    SetMode(PanelMode.Main);
                    SetStatus("Password changed — log in with your new password", true);
                }
                else
                {
                    SetAccountMessage(_cpMessage, result.Message);
                }
            }
            finally
            {
                SetChangePasswordBusy(false);
            }
        }

        private void SetChangePasswordBusy(bool busy)
        {
            _cpSubmit.Enabled = !busy;
            _cpLogin.Enabled = !busy;
            _cpCurrent.Enabled = !busy;
            _cpNew.Enabled = !busy;
            _cpConfirm.Enabled = !busy;
        }

        private void ClearChangePasswordFields()
        {
            _cpLogin.Value = string.Empty;
            _cpCurrent.Value = string.Empty;
            _cpNew.Value = string.Empty;
            _cpConfirm.Value = string.Empty;
            _cpMessage.Text = string.Empty;
        }

        /// <summary>
        /// Always uses the error colour; successful outcomes are reported on the main status line
        /// instead.
        /// </summary>
        private static void SetAccountMessage(Label label, string text)
        {
            label.Text = text;
            label.ForeColor = Theme.TextError;
        }

        /// <summary>
        /// Startup flow: clean up a stale self-update leftover, then fetch and apply whatever patch
        /// the update server has published. If the fetch fails but the game is already installed,
        /// the user can still play.
        /// </summary>
        private async Task StartupAsync()
        {
            // Runs first, even when the game is already running and the rest of the update is
            // skipped.
            SelfUpdate.CleanupStaleOld(Application.ExecutablePath);

            // When the game process is already running, no manifest is fetched and Play is enabled
            // right away.
            if (EngineLauncher.IsRunning())
            {
                SetStatus("Combat Arms is already running.");
                _play.Enabled = true;
                return;
            }

            SetStatus("Checking files...");
            // A short-lived client for this check; on a successful self-update the process exits
            // while still inside this block.
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(NetworkTimeoutSeconds) })
            {
                PatchManifest manifest;
                // Three outcomes: a 404 means nothing is published, any other failure means
                // unreachable, and success continues to planning.
                try { manifest = await FetchManifestAsync(http); }
                catch (ManifestNotPublishedException)
                {
                    // No manifest published yet -- not an error; Play still works if files exist.
                    SetStatus("No patch has been published yet.");
                    _play.Enabled = EngineLauncher.ExistsIn(_gameRoot);
                    return;
                }
                catch (Exception)
                {
                    bool filesExist = EngineLauncher.ExistsIn(_gameRoot);
                    SetStatus(filesExist
                        ? "Update server unreachable. You can still play."
                        : "Update server unreachable. Nothing is installed yet.");
                    _play.Enabled = filesExist;
                    return;
                }

                // An empty manifest version clears the label; otherwise it is shown with a "v"
                // prefix.
                _version.Text = string.IsNullOrEmpty(manifest.Version) ? string.Empty : "v" + manifest.Version;

                // The hash of the running executable lets the planner decide whether the launcher
                // itself differs from the manifest.
                string selfSha = FileHasher.Sha256File(Application.ExecutablePath);
                string cachePath = Path.Combine(_gameRoot, "launcher-state.json");
                // The state cache in the game root goes to the planner, is passed on to the
                // download runner, and is saved only after the download step completes without
                // throwing.
                Dictionary<string, FileState> cache = StateCache.Load(cachePath);
                UpdatePlan plan = UpdatePlanner.Compute(manifest, _gameRoot, cache, selfSha);

                // Taken before any download, so the install or patch mode reflects what existed
                // when startup began.
                bool isInstall = !EngineLauncher.ExistsIn(_gameRoot);
                // A launcher update takes priority: game files are not touched in this run, and
                // after a successful swap the relaunched launcher plans again.
                if (plan.SelfUpdateNeeded && plan.LauncherEntry != null)
                {
                    try { await SelfUpdateAsync(http, plan.LauncherEntry); }
                    catch (Exception ex)
                    {
                        // A failed self-update is not fatal -- the running launcher still works.
                        SetStatus("Launcher update failed (" + ex.Message + "). You can still play.");
                        _play.Enabled = EngineLauncher.ExistsIn(_gameRoot);
                    }
                    // Reached only when the self-update threw, since success exits the process; no
                    // game download follows in either case.
                    return;
                }

                try
                {
                    List<FilePlanEntry> queue = new List<FilePlanEntry>(plan.ToDownload());
                    if (queue.Count > 0)
                    {
                        // Checked only when there is something to download; a shortage throws here
                        // and is reported by the catch below as an install or update failure.
                        DiskSpaceCheck.EnsureEnoughFreeSpace(
                            _gameRoot, DiskSpaceCheck.BytesStillNeeded(queue, _gameRoot));
                    }
                    // The manifest's total size is passed for install progress when the game
                    // executable was absent at the start.
                    await DownloadPlanAsync(http, plan, cache, isInstall, manifest.TotalSize);
                    StateCache.Save(cachePath, cache);
                    SetStatus("Ready to play.");
                }
                catch (Exception ex)
                {
                    SetStatus(EngineLauncher.ExistsIn(_gameRoot)
                        ? "Update failed (" + ex.Message + "). You can still play."
                        : "Install failed (" + ex.Message + ").");
                }
                finally
                {
                    // Runs on success and failure alike: the bar is reset and Play is re-enabled
                    // exactly when the game executable is present.
                    _progress.Value = 0;
                    _play.Enabled = EngineLauncher.ExistsIn(_gameRoot);
                }
            }
        }

        private async Task<PatchManifest> FetchManifestAsync(HttpClient http)
        {
            // The manifest is expected at the root of the patch URL.
            string url = UrlUtil.Combine(_config.PatchUrl, "manifest.json");
            HttpResponseMessage response = await http.GetAsync(url);
            // A 404 is singled out; any other non-success status throws from
            // EnsureSuccessStatusCode and is reported as unreachable.
            if (response.StatusCode == HttpStatusCode.NotFound) throw new ManifestNotPublishedException();
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync();
            return ManifestReader.Parse(json);
        }

        private async Task SelfUpdateAsync(HttpClient http, ManifestFileEntry launcherEntry)
        {
            SetStatus("Updating launcher...");
            string exePath = Application.ExecutablePath;
            // The new launcher is downloaded next to the running executable under a ".new" name
            // rather than over the running file.
            string stagingPath = exePath + ".new";
            Uri url = PatchDownloadRunner.BuildFileUrl(_config.PatchUrl, launcherEntry.Path);

            // The manifest size and SHA-256 are passed along with a progress callback that ignores
            // every report.
            await GameDownloader.DownloadAsync(
                http, url, stagingPath, launcherEntry.Size, launcherEntry.Sha256, _ => { });

            SelfUpdate.SwapIn(exePath);

            // The game root is passed on, so a launcher started with --game-dir goes on patching
            // that folder rather than its own.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "--game-dir \"" + _gameRoot + "\"",
                WorkingDirectory = _gameRoot
            };
            // The relaunched launcher is given the same game root, and the process then ends with
            // Environment.Exit, so the awaiting caller never resumes.
            Process.Start(psi);
            Environment.Exit(0);
        }

        private async Task DownloadPlanAsync(
            HttpClient http,
            UpdatePlan plan,
            Dictionary<string, FileState> cache,
            bool isInstall,
            long installTotalSize)
        {
            // A Progress created on the UI thread posts its callbacks back to that thread, so
            // these handlers can update controls directly.
            IProgress<DownloadProgress> progress = new Progress<DownloadProgress>(p =>
            {
                SetStatus(p.StatusText);
                _progress.Value = p.PercentComplete;
            });

            // Passed CancellationToken.None, so nothing in this form can stop a running download.
            await PatchDownloadRunner.RunAsync(
                http, _config.PatchUrl, _gameRoot, plan, cache,
                isInstall, installTotalSize, progress, System.Threading.CancellationToken.None);
        }

        private void PlayClicked(object sender, EventArgs e)
        {
            // Disabled at once so repeated clicks cannot start a second launch; each failure path
            // below restores it with "Ready to play."
            _play.Enabled = false;
            SetStatus("Starting...");

            // A non-null result is an error message that stops the launch before any config is
            // written.
            string rezProblem = RezNeutralizer.Neutralize(_gameRoot);
            if (rezProblem != null)
            {
                MessageBox.Show(rezProblem, "Combat Arms", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Ready to play.");
                _play.Enabled = true;
                return;
            }

            // Fullscreen resolution: the primary display's native resolution, 1920x1080 otherwise.
            int width = GameConfigWriter.DefaultScreenWidth;
            int height = GameConfigWriter.DefaultScreenHeight;
            try
            {
                // A null primary screen gives an empty rectangle, which fails the size test.
                // Example: a 1366 by 768 display is used as is, while 640 by 480 keeps the
                // defaults.
                Rectangle bounds = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
                if (bounds.Width >= 800 && bounds.Height >= 600)
                {
                    width = bounds.Width;
                    height = bounds.Height;
                }
            }
            catch { /* no display detected -- keep 1920x1080 */ }

            try
            {
                // The config is rewritten on every launch with the server, auth port, clan URL and
                // detected resolution.
                GameConfigWriter.WriteAll(_gameRoot, _config.Server, _config.AuthPort, _config.ClanUrl, width, height);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not write the game config:\n\n" + ex.Message,
                    "Combat Arms",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                SetStatus("Ready to play.");
                _play.Enabled = true;
                return;
            }

            try
            {
                ProcessStartInfo psi = EngineLauncher.BuildStartInfo(_gameRoot, _config.Server, _config.AuthPort);
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not start Engine.exe:\n\n" + ex.Message,
                    "Combat Arms",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                SetStatus("Ready to play.");
                _play.Enabled = true;
                return;
            }

            // The launcher exits once the game process has started.
            Application.Exit();
        }

        /// <summary>
        /// Moves the form far outside any visible desktop and shows it, so handles and layout exist
        /// for capture without the window appearing or taking focus.
        /// </summary>
        internal void ForceCreateAndLayout()
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-32000, -32000);
            Visible = true;
            PerformLayout();
        }

        /// <summary>
        /// Each state sets the mode first, then fixed sample values; the final Refresh repaints
        /// synchronously so a capture taken next shows them.
        /// </summary>
        internal void ApplyRenderState(RenderState state)
        {
            switch (state)
            {
                case RenderState.MainIdle:
                    SetMode(PanelMode.Main);
                    _version.Text = "v6c19a0e2f7b1";
                    SetStatus("Ready to play.");
                    _progress.Value = 0;
                    _play.Enabled = true;
                    _newsText = "Season 3 is now live. New invite codes are available from the operator -- see Create Account.";
                    _newsBox.Text = _newsText;
                    UpdateNewsVisibility();
                    break;
                case RenderState.MainUpdating:
                    SetMode(PanelMode.Main);
                    _version.Text = "v6c19a0e2f7b1";
                    // Example: 37 percent of 12,000,000,000 is 4,440,000,000 bytes, which feeds
                    // both the status text and the bar percentage.
                    long totalBytes = 12000000000L;
                    long bytesNow = totalBytes * 37 / 100;
                    SetStatus(ProgressFormatter.FormatInstalling(bytesNow, totalBytes, 19293798.4, "Game/WORLDS2.rez"));
                    _progress.Value = ProgressFormatter.PercentOf(bytesNow, totalBytes);
                    _play.Enabled = false;
                    // Clearing the news hides the card in this state.
                    _newsText = null;
                    UpdateNewsVisibility();
                    break;
                case RenderState.CreateAccount:
                    SetMode(PanelMode.CreateAccount);
                    // The sample values are assigned directly and are never validated or
                    // submitted.
                    _caLogin.Value = "newplayer";
                    _caPassword.Value = "hunter2222";
                    _caConfirm.Value = "hunter2222";
                    _caInvite.Value = "SEASON3-INVITE";
                    _caMessage.Text = string.Empty;
                    break;
                case RenderState.ChangePassword:
                    SetMode(PanelMode.ChangePassword);
                    _cpLogin.Value = "player1";
                    _cpCurrent.Value = "oldpassword1";
                    _cpNew.Value = "newpassword1";
                    _cpConfirm.Value = "newpassword1";
                    _cpMessage.Text = string.Empty;
                    break;
            }
            Refresh();
        }

        internal enum RenderState { MainIdle, MainUpdating, CreateAccount, ChangePassword }

        /// <summary>
        /// Root drawing surface: background plus the left-aligned wordmark, painted in OnPaint so it
        /// always sits beneath the child controls. The wordmark is shown on the main view only and
        /// is cleared on the Create/Change account cards, which have their own small headings.
        /// </summary>
        private sealed class RootSurface : Panel
        {
            /// <summary>
            /// Set by SetMode, which also invalidates the surface, and read on each paint.
            /// </summary>
            public bool ShowWordmark = true;

            public RootSurface()
            {
                SetStyle(
                    ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                DoubleBuffered = true;
            }

            /// <summary>
            /// Replaces the default background fill, so the backdrop is painted before anything
            /// else.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                BackgroundArt.Paint(e.Graphics, ClientRectangle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The wordmark is drawn on the surface itself after the base paint, so child
                // controls always cover it.
                base.OnPaint(e);
                if (ShowWordmark) Wordmark.Draw(e.Graphics, EdgeMargin, 28);
            }
        }
    }

    /// <summary>
    /// Lets StartupAsync tell an unpublished manifest (404) apart from every other fetch failure.
    /// </summary>
    internal sealed class ManifestNotPublishedException : Exception
    {
    }
}
