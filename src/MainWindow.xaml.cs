/*
 * Drives the client's single window: a sign-in panel and a four-page shell whose Home page brings
 * a tunnel up and down through the shared Engine, with account data coming from OrbitApi. Signing
 * in or restoring a stored session yields a ClientSession. SetSession copies it into every page,
 * and SetState repaints the connection views and starts or stops the policy refresh timer.
 * ConnectAsync refreshes the session and then tries candidate exits in order until one starts and
 * passes a route check; connectCts lets a newer attempt or a disconnect cancel an older one.
 * Timers drive the elapsed-time readout, the spinning Earth with its node mesh, a five-minute
 * account refresh and a debounced reconnect after the network changes, while minimizing hides the
 * window to a tray icon without touching the connection.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PridaLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The process-wide engine that runs the tunnel. The failure paths below call Stop on it so a
    /// half-started exit is not left running.
    /// </summary>
    private readonly Engine engine = Engine.Instance;
    private readonly OrbitApi api = new();
    /// <summary>
    /// Fires once a second and only updates the elapsed-time readout; OnTick does nothing while not
    /// connected.
    /// </summary>
    private readonly DispatcherTimer tick = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Advances the Earth animation ten times a second. It is stopped while the window is hidden in
    /// the tray and restarted on restore.
    /// </summary>
    private readonly DispatcherTimer earthTick = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };

    /// <summary>
    /// Created in the constructor and disposed and cleared in OnClosed. UpdateTrayText checks for
    /// null, so tooltip updates after close are ignored.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? trayIcon;

    /// <summary>
    /// Connection state. Change it through SetState so the views and policyTick follow; ShowLogin
    /// is the one place that sets it directly.
    /// </summary>
    private ConnState state = ConnState.Disconnected;
    /// <summary>
    /// Page currently shown; only Navigate sets it.
    /// </summary>
    private Destination destination = Destination.Home;

    /// <summary>
    /// Null while signed out. Connect, the policy refresh and location changes all return early or
    /// redirect to sign-in when it is null.
    /// </summary>
    private ClientSession? session;
    /// <summary>
    /// Local time at which the current connection passed its route check; OnTick subtracts it from
    /// now to get the timer.
    /// </summary>
    private DateTime connectedAt;
    /// <summary>
    /// Animation frames cut once from a single atlas image by LoadEarthFrames.
    /// </summary>
    private readonly List<BitmapSource> earthFrames = [];
    /// <summary>
    /// Dots and lines built once by BuildHeroMesh. Each edge refers to its two nodes by their index
    /// in meshNodes.
    /// </summary>
    private readonly List<MeshNodeVisual> meshNodes = [];
    private readonly List<MeshEdgeVisual> meshEdges = [];
    /// <summary>
    /// Index of the Earth frame currently shown; it wraps at the frame count.
    /// </summary>
    private int earthFrame;
    /// <summary>
    /// Tick counter that never wraps. It drives the sway phase and the mesh rotation, so both stay
    /// continuous when earthFrame wraps back to zero.
    /// </summary>
    private long earthTicks;
    /// <summary>
    /// Refreshes the account every five minutes while connected. SetState starts it on Connected
    /// and stops it for every other state.
    /// </summary>
    private readonly DispatcherTimer policyTick = new()
    {
        Interval = TimeSpan.FromMinutes(5)
    };
    /// <summary>
    /// Each network change restarts this three-second wait, so a burst of changes leads to a single
    /// reconnect.
    /// </summary>
    private readonly DispatcherTimer networkChangeDebounce = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    /// <summary>
    /// True while a location preference request runs, so a second row click is ignored until it
    /// finishes.
    /// </summary>
    private bool preferenceSaving;
    /// <summary>
    /// Set in OnClosed. It blocks the minimize-to-tray handler and the network reconnect path once
    /// the window is going away.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Cancellation source of the connect attempt in progress, or null. A newer attempt, a
    /// disconnect or ShowLogin cancels it.
    /// </summary>
    private CancellationTokenSource? connectCts;
    /// <summary>
    /// UTC time until which address changes are ignored. It is set six seconds ahead on each
    /// connect, so changes right after connecting do not start a reconnect.
    /// </summary>
    private DateTime ignoreNetworkChangesUntil;
    /// <summary>
    /// Frozen brushes are shared by every element built below, including those made in static
    /// helpers.
    /// </summary>
    private static readonly Brush DimBrush = Freeze(new SolidColorBrush(Color.FromRgb(126, 135, 170)));
    private static readonly Brush TextBrush = Freeze(new SolidColorBrush(Color.FromRgb(237, 240, 255)));
    private static readonly Brush GoodBrush = Freeze(new SolidColorBrush(Color.FromRgb(74, 222, 128)));
    private static readonly Brush AccentBrush = Freeze(new SolidColorBrush(Color.FromRgb(113, 89, 232)));
    private static readonly Brush FairBrush = Freeze(new SolidColorBrush(Color.FromRgb(245, 185, 66)));
    private static readonly Brush DangerBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 138, 150)));
    private static readonly Brush SelectedNavBrush = Freeze(new SolidColorBrush(Color.FromArgb(36, 157, 139, 255)));

    public MainWindow()
    {
        InitializeComponent();
        SpawnStars();
        LoadEarthFrames();
        BuildHeroMesh();
        InitializeTrayIcon();
        // The visuals are built before the handlers below are attached, because some of those
        // handlers repaint them.
        Navigate(Destination.Home);

        // Engine events can arrive off the UI thread, so they are marshalled through the
        // Dispatcher. Each value is multiplied by 8 and divided by a million with one decimal, so
        // 1,250,000 shows as 10.0.
        engine.TrafficUpdated += (up, down) => Dispatcher.Invoke(() =>
        {
            DownText.Text = $"{down * 8 / 1_000_000.0:0.0}";
            UpText.Text = $"{up * 8 / 1_000_000.0:0.0}";
        });

        // Ignored unless connected, so an exit reported while connecting or disconnecting does not
        // overwrite those states.
        engine.UnexpectedExit += () => Dispatcher.BeginInvoke(() =>
        {
            if (state != ConnState.Connected) return;
            ErrorText.Text = "The secure connection stopped unexpectedly. You can reconnect safely.";
            SetState(ConnState.Disconnected);
        });

        tick.Tick += (_, _) => OnTick();
        tick.Start();
        earthTick.Tick += (_, _) => AnimateEarth();
        earthTick.Start();
        // An async void handler; RefreshConnectedPolicyAsync catches its expected errors itself.
        policyTick.Tick += async (_, _) => await RefreshConnectedPolicyAsync();
        networkChangeDebounce.Tick += async (_, _) =>
        {
            // Stopping first makes the debounce fire only once per burst.
            networkChangeDebounce.Stop();
            await ReconnectAfterNetworkChangeAsync();
        };
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkAddressChanged;

        // Any minimize, including one from the taskbar, hides the window to the tray. The closing
        // flag keeps teardown from triggering it.
        StateChanged += (_, _) =>
        {
            if (!closing && WindowState == WindowState.Minimized)
            {
                HideToTray();
            }
        };
        // The intro and the session restore both start once the window has loaded. A stored
        // session switches straight to the loading home view.
        Loaded += async (_, _) =>
        {
            BeginLoginIntro();
            await RestoreSessionAsync();
        };
    }

    /// <summary>
    /// Freezing makes the brush read-only and shareable across elements and threads; the same
    /// instance is returned.
    /// </summary>
    private static Brush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// There are three outcomes. With no stored session the blank sign-in is shown. If the refresh
    /// is rejected as unauthorized, the store is cleared. Any other failure keeps the store and
    /// prefills the username so the user can sign in again.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        var stored = SessionStore.Load();
        if (stored is null)
        {
            ShowLogin();
            return;
        }

        ShowHomeLoading(stored.Value.Username);
        try
        {
            var value = await api.RefreshAsync(stored.Value.Username, stored.Value.Token, true);
            SetSession(value);
            ShowHome();
        }
        catch (OrbitApiException ex) when (ex.IsUnauthorized)
        {
            SessionStore.Clear();
            ShowLogin(ex.Message);
        }
        catch (Exception ex)
        {
            UsernameBox.Text = stored.Value.Username;
            ShowLogin("Could not refresh this account. " + ex.Message);
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await LoginAsync();

    /// <summary>
    /// Trims the username but not the password, signs in, stores the token and moves to Home after
    /// the exit animation. The password box is cleared on both success and failure.
    /// </summary>
    private async Task LoginAsync()
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        // The button is disabled while a sign-in runs, so Enter cannot start a second one.
        if (username.Length == 0 || password.Length == 0 || !LoginButton.IsEnabled) return;
        LoginButton.IsEnabled = false;
        LoginButton.Content = "Signing in…";
        LoginErrorText.Text = "";

        try
        {
            var value = await api.LoginAsync(username, password);
            SessionStore.Save(value.Username, value.AccessToken);
            PasswordBox.Clear();
            SetSession(value);
            await AnimateLoginExitAsync();
            ShowHome();
            // Set after ShowHome so the note appears on the now-visible home page.
            if (value.ReplacedDevice)
            {
                ErrorText.Text = "Another device was signed out to make room.";
            }
        }
        catch (Exception ex)
        {
            PasswordBox.Clear();
            // An unauthorized response gets a fixed message; any other error shows its own
            // message.
            LoginErrorText.Text = ex is OrbitApiException { StatusCode: System.Net.HttpStatusCode.Unauthorized }
                ? "That username or password was not accepted."
                : ex.Message;
        }
        finally
        {
            // Runs on every outcome, so the button is never left disabled after a failed sign-in.
            LoginButton.IsEnabled = true;
            LoginButton.Content = "Continue";
        }
    }

    /// <summary>
    /// Copies one session into the home, usage, account and locations views and persists its token.
    /// It runs on every refresh, so the home location line is worded from the current state and
    /// selection mode rather than assumed.
    /// </summary>
    private void SetSession(ClientSession value)
    {
        session = value;
        SessionStore.Save(value.Username, value.AccessToken);

        var location = LocationName(value.Selected);
        // While connected the line names only the exit in use; otherwise it is prefixed with how
        // the exit was chosen.
        HomeLocationText.Text = state == ConnState.Connected
            ? location
            : value.SelectionMode == "preferred_region" ? "Preferred " + location : "Auto selected " + location;
        QualityText.Text = HumanQuality(value.Selected.Quality);
        QualityText.Foreground = QualityBrush(value.Selected.Quality);
        HomeUsageText.Text = value.MonthlyQuotaBytes is { } quotaBytes
            ? $"{FormatBytes(value.UsedBytes)} of {FormatBytes(quotaBytes)}"
            : $"{FormatBytes(value.UsedBytes)} used  •  No account cap";

        UsageTotalText.Text = FormatBytes(value.UsedBytes);
        UsageDownText.Text = FormatBytes(value.DownloadBytes);
        UsageUpText.Text = FormatBytes(value.UploadBytes);
        // Progress is the used fraction clamped to 0..1, so 7.5 GB of 10 GB gives 0.75 and usage
        // over the allowance shows a full bar. A zero or negative cap counts as no cap, which also
        // avoids a division by zero.
        if (value.MonthlyQuotaBytes is { } limitBytes && limitBytes > 0)
        {
            UsageLimitText.Text = "of " + FormatBytes(limitBytes) + " monthly allowance";
            UsageProgress.Value = Math.Clamp(value.UsedBytes / (double)limitBytes, 0, 1);
        }
        else
        {
            UsageLimitText.Text = "No account-level monthly cap";
            UsageProgress.Value = 0;
        }

        AccountUsernameText.Text = value.Username;
        AccountPlanText.Text = value.PlanCode.Equals("priority", StringComparison.OrdinalIgnoreCase)
            ? "Priority access"
            : "Basic access";
        // PaidUntil is read as Unix seconds and shown in local time.
        AccountExpiryText.Text = DateTimeOffset.FromUnixTimeSeconds(value.PaidUntil).LocalDateTime.ToString("d MMM yyyy");
        DeviceNameText.Text = Environment.MachineName;
        // Location choice is offered only when server selection is enabled and the plan code is
        // priority; RebuildLocations applies the same test.
        LocationHelpText.Text = value.ServerSelectionEnabled && value.PlanCode.Equals("priority", StringComparison.OrdinalIgnoreCase)
            ? "Auto is recommended, or choose a preferred region. Disabled exits are excluded and healthy routes rank first."
            : "Auto balances route quality and fleet health. Location priority is not enabled for this account.";
        // Rebuilt last so the rows read the session just stored.
        RebuildLocations();
    }

    /// <summary>
    /// Clicks during Connecting or Disconnecting fall through both branches and do nothing.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (state == ConnState.Disconnected) await ConnectAsync();
        else if (state == ConnState.Connected) await DisconnectAsync();
    }

    /// <summary>
    /// Refreshes the account first, so an expired login or a changed node list is seen before any
    /// exit is tried. It then walks ConnectionCandidates in order and stops at the first exit that
    /// starts and passes VerifyRouteAsync. Each failed candidate is stopped and its error kept.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (session is null)
        {
            ShowLogin("Sign in before connecting.");
            return;
        }

        // A newer attempt replaces any older one. The older attempt still holds its own token, which
        // stays readable after its source is disposed, and sees the cancel at its next check.
        connectCts?.Cancel();
        connectCts?.Dispose();
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        connectCts = cts;
        SetState(ConnState.Connecting);
        ErrorText.Text = "";

        try
        {
            var refreshed = await api.RefreshAsync(session.Username, session.AccessToken, true);
            // The refresh call is not given the token, so cancellation is checked right after it
            // and after each later await.
            token.ThrowIfCancellationRequested();
            SetSession(refreshed);
            Exception? lastError = null;
            foreach (var candidate in ConnectionCandidates(refreshed))
            {
                token.ThrowIfCancellationRequested();
                // Shown only during the attempt; SetSession and SetState overwrite it once a
                // candidate succeeds.
                HomeLocationText.Text = "Trying " + LocationName(candidate);
                try
                {
                    await engine.StartAsync(candidate, token);
                    await engine.VerifyRouteAsync(token);
                    // A cancel that lands after the route check still aborts here, so a superseded
                    // attempt never marks the state Connected.
                    token.ThrowIfCancellationRequested();
                    // Selected is replaced with the candidate actually used, so the views show a
                    // fallback exit rather than the server's first choice.
                    SetSession(refreshed with { Selected = candidate });
                    connectedAt = DateTime.Now;
                    SetState(ConnState.Connected);
                    return;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    engine.Stop();
                    throw;
                }
                catch (Exception candidateError)
                {
                    lastError = candidateError;
                    engine.Stop();
                }
            }

            // Carries the last candidate's error as the inner exception; the user sees this outer
            // message.
            throw new InvalidOperationException("None of the available locations completed a secure connection check.", lastError);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A newer attempt that replaced this one owns the engine and the state now. A timeout
            // is no cancel and is reported below.
            if (!ReferenceEquals(connectCts, cts)) return;
            engine.Stop();
            if (state == ConnState.Connecting) SetState(ConnState.Disconnected);
        }
        catch (OrbitApiException ex) when (ex.IsUnauthorized)
        {
            engine.Stop();
            SessionStore.Clear();
            ShowLogin(ex.Message);
        }
        catch (Exception ex)
        {
            // A failed refresh of a replaced attempt leaves the newer one alone as well.
            if (!ReferenceEquals(connectCts, cts)) return;
            engine.Stop();
            ErrorText.Text = "Could not connect: " + ex.Message;
            SetState(ConnState.Disconnected);
        }
        finally
        {
            // Only the current attempt clears the field, so an older attempt finishing late does
            // not erase a newer attempt's source.
            if (ReferenceEquals(connectCts, cts)) connectCts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Cancels any pending connect attempt before checking the state. From Connecting or Connected
    /// it stops the engine, waits for the shrink animation when animate is true, and then settles
    /// on Disconnected unless another state was set in the meantime.
    /// </summary>
    private async Task DisconnectAsync(bool animate = true)
    {
        connectCts?.Cancel();
        if (state is ConnState.Disconnected or ConnState.Disconnecting) return;

        SetState(ConnState.Disconnecting);
        engine.Stop();
        // 440 ms covers the 430 ms hero size animation that SetState starts.
        if (animate) await Task.Delay(440);
        // If a connect starts during the delay, it changes the state and is left alone.
        if (state == ConnState.Disconnecting) SetState(ConnState.Disconnected);
    }

    /// <summary>
    /// Runs from policyTick. The timer is stopped during the request so a slow call cannot overlap
    /// the next tick, and the finally block restarts it only while still connected.
    /// </summary>
    private async Task RefreshConnectedPolicyAsync()
    {
        if (state != ConnState.Connected || session is null) return;
        policyTick.Stop();

        try
        {
            var refreshed = await api.RefreshAsync(session.Username, session.AccessToken, false);
            // If the connection dropped while the request ran, the result is discarded rather than
            // overwriting the disconnected view. The exit in use stays the one shown.
            if (state == ConnState.Connected) SetSession(refreshed with { Selected = session.Selected });
        }
        catch (OrbitApiException ex) when (ex.IsUnauthorized)
        {
            engine.Stop();
            SessionStore.Clear();
            ShowLogin(ex.Message);
        }
        catch (HttpRequestException)
        {
            // Keep the working tunnel up through a brief API or network outage.
        }
        catch (TaskCanceledException)
        {
            // Same brief timeout path as above.
        }
        finally
        {
            if (state == ConnState.Connected) policyTick.Start();
        }
    }

    /// <summary>
    /// Orders the exits to try: the server's selected node first, then the other nodes of the
    /// preferred region in preferred-region mode, then all remaining nodes in list order. The
    /// ordinal id set drops repeats, so with a1 selected, region nodes a1 and a2, and nodes a1, a2
    /// and b1, the order is a1, a2, b1.
    /// </summary>
    private static IReadOnlyList<ClientNode> ConnectionCandidates(ClientSession value)
    {
        var candidates = new List<ClientNode>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (ids.Add(value.Selected.Id)) candidates.Add(value.Selected);

        if (value.SelectionMode == "preferred_region" && !string.IsNullOrWhiteSpace(value.PreferredRegion))
        {
            foreach (var node in value.Nodes.Where(node => node.Region.Equals(value.PreferredRegion, StringComparison.OrdinalIgnoreCase)))
            {
                if (ids.Add(node.Id)) candidates.Add(node);
            }
        }

        foreach (var node in value.Nodes)
        {
            if (ids.Add(node.Id)) candidates.Add(node);
        }

        return candidates;
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the checks run through the Dispatcher. Each
    /// change while connected, outside the post-connect window, restarts the debounce.
    /// </summary>
    private void NetworkAddressChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (closing || state != ConnState.Connected || DateTime.UtcNow < ignoreNetworkChangesUntil) return;
            networkChangeDebounce.Stop();
            networkChangeDebounce.Start();
        });
    }

    /// <summary>
    /// Disconnects without the animation delay, waits 700 ms, then reconnects only if nothing else
    /// changed the state or signed out in the meantime.
    /// </summary>
    private async Task ReconnectAfterNetworkChangeAsync()
    {
        if (closing || state != ConnState.Connected || session is null) return;

        ErrorText.Text = "Your network changed. Restoring the secure connection…";
        await DisconnectAsync(false);
        await Task.Delay(700);
        if (!closing && state == ConnState.Disconnected && session is not null)
        {
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Maps a state to the status dot, texts, button, animations and tray tooltip. policyTick is
    /// restarted on each Connected so its five minutes count from the connect.
    /// </summary>
    private void SetState(ConnState value)
    {
        state = value;
        if (value == ConnState.Connected)
        {
            policyTick.Stop();
            policyTick.Start();
        }
        else
        {
            policyTick.Stop();
        }

        switch (value)
        {
            case ConnState.Connected:
                StatusDot.Fill = GoodBrush;
                StatusText.Text = "Protected";
                HomeStateText.Text = "Connected";
                HomeLocationText.Text = session is null ? "Protected" : LocationName(session.Selected);
                ConnectButton.Content = "Disconnect";
                ConnectButton.IsEnabled = true;
                StartPulse(false);
                SetMeshVisible(true);
                AnimateHeroSize(224);
                PlanetGlow.Opacity = .52;
                // Opens the six-second window during which NetworkAddressChanged is ignored.
                ignoreNetworkChangesUntil = DateTime.UtcNow.AddSeconds(6);
                UpdateTrayText("OrbitVPN — Connected");
                break;
            case ConnState.Connecting:
                StatusDot.Fill = AccentBrush;
                StatusText.Text = "Connecting";
                HomeStateText.Text = "Finding a clear route";
                HomeLocationText.Text = "Checking account and location health";
                ConnectButton.Content = "Connecting…";
                ConnectButton.IsEnabled = false;
                SetMeshVisible(false);
                StartPulse(true);
                AnimateHeroSize(198);
                UpdateTrayText("OrbitVPN — Connecting");
                break;
            case ConnState.Disconnecting:
                StatusDot.Fill = DimBrush;
                StatusText.Text = "Disconnecting";
                HomeStateText.Text = "Disconnecting";
                HomeLocationText.Text = "Restoring your normal connection";
                ConnectButton.Content = "Disconnecting…";
                ConnectButton.IsEnabled = false;
                StartPulse(false);
                SetMeshVisible(false);
                AnimateHeroSize(188);
                UpdateTrayText("OrbitVPN — Disconnecting");
                break;
            // Disconnected is the default branch. It also resets the timer and speed readouts left
            // from the last connection.
            default:
                StatusDot.Fill = DimBrush;
                StatusText.Text = "Offline";
                HomeStateText.Text = "Ready when you are";
                HomeLocationText.Text = session is null
                    ? "Auto chooses a healthy location"
                    : session.SelectionMode == "preferred_region"
                        ? "Preferred " + LocationName(session.Selected)
                        : "Auto selected " + LocationName(session.Selected);
                TimerText.Text = "00:00:00";
                ConnectButton.Content = "Connect";
                // Without a session the Connect button stays disabled.
                ConnectButton.IsEnabled = session is not null;
                StartPulse(false);
                SetMeshVisible(false);
                AnimateHeroSize(188);
                PlanetGlow.Opacity = .28;
                DownText.Text = "0.0";
                UpText.Text = "0.0";
                UpdateTrayText("OrbitVPN — Disconnected");
                break;
        }
    }

    /// <summary>
    /// Used on sign-out and when the server rejects the token. It cancels any connect attempt and
    /// stops the policy timer so nothing keeps acting on the old session.
    /// </summary>
    private void ShowLogin(string? message = null)
    {
        connectCts?.Cancel();
        policyTick.Stop();
        if (state != ConnState.Disconnected)
        {
            engine.Stop();
            // The state is set directly instead of through SetState. The home page is being
            // hidden, so only the running animations are stopped and the tray text is reset.
            state = ConnState.Disconnected;
            StartPulse(false);
            SetMeshVisible(false);
            UpdateTrayText("OrbitVPN — Disconnected");
        }

        // With the session gone, later timer ticks and clicks return early.
        session = null;
        AppShell.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        LoginErrorText.Text = message ?? "";
        BeginLoginIntro();
        UsernameBox.Focus();
    }

    /// <summary>
    /// Intermediate view shown while a stored session refreshes. Connect stays disabled until
    /// ShowHome calls SetState.
    /// </summary>
    private void ShowHomeLoading(string username)
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        AppShell.Visibility = Visibility.Visible;
        HomeStateText.Text = "Welcome, " + username;
        HomeLocationText.Text = "Refreshing account and route health";
        ConnectButton.IsEnabled = false;
    }

    private void ShowHome()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        AppShell.Visibility = Visibility.Visible;
        Navigate(Destination.Home);
        SetState(ConnState.Disconnected);
        // Fades the Earth in from 35% opacity over 320 ms.
        HomeEarth.BeginAnimation(OpacityProperty, new DoubleAnimation(.35, 1, TimeSpan.FromMilliseconds(320)));
    }

    /// <summary>
    /// Disconnects with the normal animation before clearing the stored session and both sign-in
    /// fields.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await DisconnectAsync();
        SessionStore.Clear();
        UsernameBox.Clear();
        PasswordBox.Clear();
        ShowLogin();
    }

    /// <summary>
    /// Handles row clicks. The tag "auto" clears the preference by sending null, and any other tag
    /// is sent as the preference. Clicks are ignored while signed out, while a save runs, or unless
    /// disconnected.
    /// </summary>
    private async void SetLocation_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (session is null || preferenceSaving || state != ConnState.Disconnected) return;
        if (sender is not FrameworkElement element || element.Tag is not string tag) return;
        var preference = string.Equals(tag, "auto", StringComparison.Ordinal) ? null : tag;

        preferenceSaving = true;
        LocationHelpText.Text = "Saving location preference…";
        try
        {
            var value = await api.SetPreferenceAsync(session.Username, session.AccessToken, preference);
            SetSession(value);
        }
        catch (Exception ex)
        {
            // The error stays in the help line until the next SetSession rewrites it.
            LocationHelpText.Text = ex.Message;
        }
        finally
        {
            preferenceSaving = false;
        }
    }

    /// <summary>
    /// Adds one Auto row, then one row per region. Regions are grouped case-insensitively, and the
    /// first node of each group supplies the row's name, quality and tag. A region row is marked
    /// selected only in preferred mode when its region matches PreferredRegion.
    /// </summary>
    private void RebuildLocations()
    {
        LocationsList.Children.Clear();
        if (session is null) return;

        var selectedAuto = session.SelectionMode != "preferred_region";
        LocationsList.Children.Add(CreateLocationRow(
            "Auto", "Recommended", "Balances health and route quality", "auto", selectedAuto, true));

        var canPrefer = session.PlanCode.Equals("priority", StringComparison.OrdinalIgnoreCase) && session.ServerSelectionEnabled;
        // Nodes in regions Tokyo, tokyo and Dubai give two rows, named from the first Tokyo node
        // and the Dubai node.
        foreach (var node in session.Nodes.GroupBy(item => item.Region, StringComparer.OrdinalIgnoreCase).Select(group => group.First()))
        {
            var selected = !selectedAuto && node.Region.Equals(session.PreferredRegion, StringComparison.OrdinalIgnoreCase);
            LocationsList.Children.Add(CreateLocationRow(
                LocationName(node),
                HumanQuality(node.Quality),
                canPrefer ? "Preferred region" : "Priority access required",
                node.Id,
                selected,
                canPrefer));
        }
    }

    /// <summary>
    /// Builds one row. The dot is green for Good or Recommended, amber for Fair and dim otherwise.
    /// Disabled rows are shown at 58% opacity and ignore hit testing, so their click handler cannot
    /// fire. Tag carries the value that SetLocation_Click reads.
    /// </summary>
    private Border CreateLocationRow(string title, string quality, string detail, string tag, bool selected, bool enabled)
    {
        var indicator = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = quality.Contains("Good", StringComparison.OrdinalIgnoreCase) || quality == "Recommended" ? GoodBrush : quality.Contains("Fair", StringComparison.OrdinalIgnoreCase) ? FairBrush : DimBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(indicator, 0);
        grid.Children.Add(indicator);

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        text.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = TextBrush,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        });
        text.Children.Add(new TextBlock
        {
            Text = detail,
            Foreground = DimBrush,
            FontSize = 10,
            Margin = new Thickness(0, 4, 0, 0)
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var qualityText = new TextBlock
        {
            Text = selected ? "Selected" : quality,
            Foreground = selected ? AccentBrush : DimBrush,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(qualityText, 2);
        grid.Children.Add(qualityText);

        var row = new Border
        {
            Background = new SolidColorBrush(selected ? Color.FromRgb(37, 43, 87) : Color.FromArgb(217, 23, 29, 59)),
            BorderBrush = selected ? AccentBrush : Brushes.Transparent,
            BorderThickness = new Thickness(selected ? 1 : 0),
            CornerRadius = new CornerRadius(17),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 10),
            Opacity = enabled ? 1 : .58,
            Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
            Tag = tag,
            Child = grid
        };
        row.IsHitTestVisible = enabled;
        row.MouseLeftButtonDown += SetLocation_Click;
        return row;
    }

    /// <summary>
    /// Shows exactly one of the four pages and highlights its nav button.
    /// </summary>
    private void Navigate(Destination target)
    {
        destination = target;
        HomePage.Visibility = target == Destination.Home ? Visibility.Visible : Visibility.Collapsed;
        LocationsPage.Visibility = target == Destination.Locations ? Visibility.Visible : Visibility.Collapsed;
        UsagePage.Visibility = target == Destination.Usage ? Visibility.Visible : Visibility.Collapsed;
        MorePage.Visibility = target == Destination.More ? Visibility.Visible : Visibility.Collapsed;

        SetNavState(HomeNavButton, target == Destination.Home);
        SetNavState(LocationsNavButton, target == Destination.Locations);
        SetNavState(UsageNavButton, target == Destination.Usage);
        SetNavState(MoreNavButton, target == Destination.More);
    }

    private static void SetNavState(Button button, bool selected)
    {
        button.Background = selected ? SelectedNavBrush : Brushes.Transparent;
        button.Foreground = selected ? TextBrush : DimBrush;
    }

    private void HomeNav_Click(object sender, RoutedEventArgs e) => Navigate(Destination.Home);
    private void LocationsNav_Click(object sender, RoutedEventArgs e) => Navigate(Destination.Locations);
    private void UsageNav_Click(object sender, RoutedEventArgs e) => Navigate(Destination.Usage);
    private void MoreNav_Click(object sender, RoutedEventArgs e) => Navigate(Destination.More);

    private void UsageLink_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Navigate(Destination.Usage);
    }

    private void Username_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        PasswordBox.Focus();
    }

    private async void Password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await LoginAsync();
    }

    /// <summary>
    /// Hours come from TotalHours, so a 26-hour session shows 26:00:00 rather than wrapping to 02.
    /// </summary>
    private void OnTick()
    {
        if (state != ConnState.Connected) return;
        var duration = DateTime.Now - connectedAt;
        TimerText.Text = $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    /// <summary>
    /// Cuts 94 tiles of 144 pixels from the atlas, ten per row; tile 23 comes from column 3, row 2,
    /// at (432, 288). CacheOption OnLoad reads the whole image at EndInit, and freezing the sheet
    /// and the frames makes them read-only and shareable.
    /// </summary>
    private void LoadEarthFrames()
    {
        var sheet = new BitmapImage();
        sheet.BeginInit();
        sheet.UriSource = new Uri("pack://application:,,,/Assets/earth_clouds_atlas.png", UriKind.Absolute);
        sheet.CacheOption = BitmapCacheOption.OnLoad;
        sheet.EndInit();
        sheet.Freeze();

        for (var index = 0; index < 94; index++)
        {
            var frame = new CroppedBitmap(sheet, new Int32Rect((index % 10) * 144, (index / 10) * 144, 144, 144));
            frame.Freeze();
            earthFrames.Add(frame);
        }

        // Both Earth images start on the first frame.
        LoginEarth.Source = earthFrames[0];
        HomeEarth.Source = earthFrames[0];
    }

    /// <summary>
    /// Each 100 ms tick shows the next frame on both Earth images, so the 94 frames loop every 9.4
    /// seconds.
    /// </summary>
    private void AnimateEarth()
    {
        if (earthFrames.Count == 0) return;
        earthFrame = (earthFrame + 1) % earthFrames.Count;
        earthTicks++;
        LoginEarth.Source = earthFrames[earthFrame];
        HomeEarth.Source = earthFrames[earthFrame];

        // earthTicks times 0.1 is elapsed seconds, so the sine completes one cycle every 2.8
        // seconds and moves both Earths up to 3.5 units up or down.
        var sway = Math.Sin(earthTicks * .1 / 2.8 * Math.PI * 2) * 3.5;
        LoginEarthSwayTransform.Y = sway;
        HomeEarthSwayTransform.Y = sway;
        // The mesh turns with the Earth only while connected, which is when it is visible.
        if (state == ConnState.Connected) UpdateHeroMesh();
    }

    /// <summary>
    /// Removes any held opacity animation first so the copy can be reset to 0. It then scales the
    /// Earth from 1.2 to 1, slides it up from 68 to 0, and fades the copy in after a 330 ms delay.
    /// </summary>
    private void BeginLoginIntro()
    {
        LoginCopy.BeginAnimation(OpacityProperty, null);
        LoginCopy.Opacity = 0;
        LoginEarthScale.ScaleX = LoginEarthScale.ScaleY = 1.2;
        LoginEarthTransform.Y = 68;

        LoginEarthScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.2, 1,
            TimeSpan.FromMilliseconds(720)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        LoginEarthScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.2, 1,
            TimeSpan.FromMilliseconds(720)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        LoginEarthTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(68, 0,
            TimeSpan.FromMilliseconds(760)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        LoginCopy.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
            TimeSpan.FromMilliseconds(390)) { BeginTime = TimeSpan.FromMilliseconds(330) });
    }

    /// <summary>
    /// Fades the copy out, shrinks the Earth to 0.94 and lifts it to -26, then waits 390 ms, just
    /// past the longest 380 ms animation, before returning.
    /// </summary>
    private async Task AnimateLoginExitAsync()
    {
        LoginCopy.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0,
            TimeSpan.FromMilliseconds(200)));
        LoginEarthScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, .94,
            TimeSpan.FromMilliseconds(380)));
        LoginEarthScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, .94,
            TimeSpan.FromMilliseconds(380)));
        LoginEarthTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
            LoginEarthTransform.Y, -26,
            TimeSpan.FromMilliseconds(380)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
        await Task.Delay(390);
    }

    /// <summary>
    /// Animates from the current rendered size, so a change made midway through another size
    /// animation starts from where the Earth is. Before layout ActualWidth is 0, and the set Width
    /// is used instead.
    /// </summary>
    private void AnimateHeroSize(double target)
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
        HomeEarth.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(
            HomeEarth.ActualWidth > 0 ? HomeEarth.ActualWidth : HomeEarth.Width, target,
            TimeSpan.FromMilliseconds(430)) { EasingFunction = easing });
        HomeEarth.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(
            HomeEarth.ActualHeight > 0 ? HomeEarth.ActualHeight : HomeEarth.Height, target,
            TimeSpan.FromMilliseconds(430)) { EasingFunction = easing });
    }

    /// <summary>
    /// Always removes the running pulse animations first. When enabled, opacity fades from .58 to 0
    /// while the scale grows from .72 to 1.42, repeating every 1.45 seconds.
    /// </summary>
    private void StartPulse(bool enabled)
    {
        ConnectionPulse.BeginAnimation(OpacityProperty, null);
        PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        if (!enabled)
        {
            ConnectionPulse.Opacity = 0;
            return;
        }

        ConnectionPulse.BeginAnimation(OpacityProperty, new DoubleAnimation(.58, 0,
            TimeSpan.FromMilliseconds(1450)) { RepeatBehavior = RepeatBehavior.Forever });
        PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.72, 1.42,
            TimeSpan.FromMilliseconds(1450)) { RepeatBehavior = RepeatBehavior.Forever });
        PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.72, 1.42,
            TimeSpan.FromMilliseconds(1450)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Creates ten nodes at fixed latitude and longitude in radians, each with a dot on the back
    /// canvas and one on the front canvas, and fourteen edges that join them by node index. The two
    /// copies let UpdateHeroMesh show each item behind or in front of the Earth.
    /// </summary>
    private void BuildHeroMesh()
    {
        foreach (var (latitude, longitude) in new[] { (-.65, .1), (-.42, 2), (-.18, 4.2), (.08, 1), (.22, 3), (.38, 5.2), (.58, 1.7), (.72, 3.9), (0, 5.8), (.5, .2) })
        {
            var back = MeshDot();
            var front = MeshDot();
            BackMeshCanvas.Children.Add(back);
            FrontMeshCanvas.Children.Add(front);
            meshNodes.Add(new MeshNodeVisual(back, front, latitude, longitude));
        }

        // Edge indexes must stay below the node count, because UpdateHeroMesh looks them up in its
        // projected array.
        foreach (var (a, b) in new[] { (0, 3), (0, 4), (1, 3), (1, 6), (2, 4), (2, 8), (3, 5), (3, 6), (4, 5), (4, 7), (5, 8), (6, 7), (7, 9), (8, 9) })
        {
            var back = MeshLine();
            var front = MeshLine();
            BackMeshCanvas.Children.Add(back);
            FrontMeshCanvas.Children.Add(front);
            meshEdges.Add(new MeshEdgeVisual(back, front, a, b));
        }

        // Hidden until the first Connected state.
        SetMeshVisible(false);
    }

    /// <summary>
    /// Each dot gets its own stroke brush; the fill shares the frozen GoodBrush.
    /// </summary>
    private static Ellipse MeshDot() => new()
    {
        Fill = GoodBrush,
        Stroke = new SolidColorBrush(Color.FromArgb(128, 237, 240, 255)),
        StrokeThickness = 1,
        IsHitTestVisible = false
    };

    private static Line MeshLine() => new()
    {
        Stroke = new SolidColorBrush(Color.FromArgb(160, 116, 242, 162)),
        StrokeThickness = 1.2,
        IsHitTestVisible = false
    };

    /// <summary>
    /// Positions are refreshed when the mesh is shown, so it does not appear at stale coordinates.
    /// </summary>
    private void SetMeshVisible(bool visible)
    {
        BackMeshCanvas.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        FrontMeshCanvas.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible) UpdateHeroMesh();
    }

    /// <summary>
    /// Projects each node onto a sphere turned by earthTicks times 0.035 radians, about 0.35
    /// radians per second at ten ticks a second. A node at latitude 0 and turned longitude 0 lands
    /// at (255, 135) with z = 0, and z &gt;= 0 counts as the front half.
    /// </summary>
    private void UpdateHeroMesh()
    {
        var projected = new (double X, double Y, double Z)[meshNodes.Count];
        var rotation = earthTicks * .035;
        for (var index = 0; index < meshNodes.Count; index++)
        {
            var node = meshNodes[index];
            var longitude = node.Longitude + rotation;
            var horizontal = Math.Cos(node.Latitude);
            var x = horizontal * Math.Cos(longitude);
            var z = horizontal * Math.Sin(longitude);
            var y = Math.Sin(node.Latitude);
            // Centre (144, 135), radius 111; the vertical axis is scaled by 0.78.
            var screenX = 144 + x * 111;
            var screenY = 135 - y * 111 * .78;
            projected[index] = (screenX, screenY, z);

            // Dots grow from 5.2 at the back (z = -1) to 9.6 at the front (z = 1).
            var depthSize = 5.2 + (z + 1) * 2.2;
            var front = z >= 0;
            // Only one of a node's two dots is visible at a time. Back opacity runs from .22 to
            // .58 and front from .42 to .98 as z rises.
            PositionDot(node.Back, screenX, screenY, depthSize, visible: !front, .22 + (z + 1) * .18);
            PositionDot(node.Front, screenX, screenY, depthSize, visible: front, .42 + (z + 1) * .28);
        }

        foreach (var edge in meshEdges)
        {
            var a = projected[edge.A];
            var b = projected[edge.B];
            // An edge is placed behind or in front by the mean depth of its ends, so a line can
            // sit in front while one of its dots is behind.
            var front = ((a.Z + b.Z) / 2) >= 0;
            PositionLine(edge.Back, a, b, visible: !front, .18);
            PositionLine(edge.Front, a, b, visible: front, .55);
        }
    }

    private static void PositionDot(Ellipse dot, double x, double y, double size, bool visible, double opacity)
    {
        dot.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        dot.Width = dot.Height = size;
        // Opacity is kept between 0.18 and 1.
        dot.Opacity = Math.Clamp(opacity, .18, 1);
        Canvas.SetLeft(dot, x - size / 2);
        Canvas.SetTop(dot, y - size / 2);
    }

    private static void PositionLine(Line line, (double X, double Y, double Z) a, (double X, double Y, double Z) b, bool visible, double opacity)
    {
        line.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        line.X1 = a.X;
        line.Y1 = a.Y;
        line.X2 = b.X;
        line.Y2 = b.Y;
        line.Opacity = opacity;
    }

    /// <summary>
    /// The fixed seed places the 76 stars in the same spots on every run, spread over a 430 by 690
    /// area. Brighter stars are larger and more opaque, with alpha from 35 up to just under 125.
    /// </summary>
    private void SpawnStars()
    {
        var random = new Random(42);
        for (var i = 0; i < 76; i++)
        {
            var brightness = random.NextDouble();
            var size = 1.2 + brightness * 2.2;
            var dot = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb((byte)(35 + brightness * 90), 255, 255, 255))
            };
            Canvas.SetLeft(dot, random.NextDouble() * 430);
            Canvas.SetTop(dot, random.NextDouble() * 690);
            StarsCanvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Matches the region by name or short code first, then the node name by prefix, and otherwise
    /// humanizes the region or the name. A country from the code is appended unless it equals the
    /// city: region "tokyo-1" with code jp gives "Tokyo, Japan", while region "sg" with code SG
    /// stays "Singapore".
    /// </summary>
    private static string LocationName(ClientNode node)
    {
        var region = node.Region.Trim().ToLowerInvariant();
        var name = node.Name.Trim().ToLowerInvariant();

        var city = region switch
        {
            var value when value.Contains("singapore") || value is "sg" or "sin" => "Singapore",
            var value when value.Contains("tokyo") || value == "tyo" => "Tokyo",
            var value when value.Contains("osaka") || value == "osa" => "Osaka",
            var value when value.Contains("dubai") || value == "dxb" => "Dubai",
            _ when name.Contains("sg-") || name.Contains("sin-") => "Singapore",
            _ when name.Contains("tyo-") => "Tokyo",
            _ when name.Contains("osa-") => "Osaka",
            _ when name.Contains("dxb-") => "Dubai",
            _ => HumanizePlace(node.Region.Length > 0 ? node.Region : node.Name)
        };

        // Unknown or empty codes add no country.
        var country = node.CountryCode.Trim().ToUpperInvariant() switch
        {
            "SG" => "Singapore",
            "JP" => "Japan",
            "AE" => "United Arab Emirates",
            "KR" => "South Korea",
            _ => ""
        };
        return !string.IsNullOrEmpty(country) && !city.Equals(country, StringComparison.OrdinalIgnoreCase)
            ? city + ", " + country
            : city;
    }

    /// <summary>
    /// Underscores and hyphens become spaces and each word is capitalized, so "new_york-2" becomes
    /// "New York 2". Blank input gives "Available location".
    /// </summary>
    private static string HumanizePlace(string value)
    {
        var words = value.Replace('_', ' ').Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? "Available location" : string.Join(' ', words.Select(word =>
            word.Length == 1 ? word.ToUpperInvariant() : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// Any value other than good, fair or poor, compared case-insensitively, reads as Checking.
    /// </summary>
    private static string HumanQuality(string quality) => quality.ToLowerInvariant() switch
    {
        "good" => "Good",
        "fair" => "Fair",
        "poor" => "Limited",
        _ => "Checking"
    };

    private static Brush QualityBrush(string quality) => quality.ToLowerInvariant() switch
    {
        "good" => GoodBrush,
        "fair" => FairBrush,
        "poor" => DangerBrush,
        _ => DimBrush
    };

    /// <summary>
    /// Uses decimal units of 1000 with one decimal, so 1,536,000 bytes shows as 1.5 MB. Negative
    /// counts show as 0 B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long kb = 1000;
        const long mb = 1000 * 1000;
        const long gb = 1000L * 1000 * 1000;

        var value = Math.Max(0, bytes);
        return value switch
        {
            >= gb => $"{value / (double)gb:0.0} GB",
            >= mb => $"{value / (double)mb:0.0} MB",
            >= kb => $"{value / (double)kb:0.0} KB",
            _ => $"{value} B"
        };
    }

    /// <summary>
    /// Lets the window be dragged from its background. Presses that start on buttons, text boxes,
    /// password boxes or scroll bars are left to those controls.
    /// </summary>
    private void Window_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || IsInteractiveSource(e.OriginalSource as DependencyObject)) return;

        DragMove();
    }

    /// <summary>
    /// Walks up the visual parents of the pressed element; any interactive ancestor blocks the
    /// drag.
    /// </summary>
    private static bool IsInteractiveSource(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button or TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.Primitives.ScrollBar) return true;
            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// The window's own minimize control hides it to the tray instead of minimizing.
    /// </summary>
    private void Minimize_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        HideToTray();
    }

    private void Close_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Close();
    }

    /// <summary>
    /// Sets closing first so events raised during teardown are ignored. It then stops all four
    /// timers, detaches the static network event so it no longer holds the window, stops the engine
    /// and removes the tray icon.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        closing = true;
        tick.Stop();
        earthTick.Stop();
        policyTick.Stop();
        networkChangeDebounce.Stop();
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        engine.Stop();
        if (trayIcon is not null)
        {
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayIcon = null;
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// Menu and double-click events are raised by Windows Forms, so they post back to the WPF
    /// dispatcher. If the process path yields no icon, the default application icon is used.
    /// </summary>
    private void InitializeTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        var open = new System.Windows.Forms.ToolStripMenuItem("Open OrbitVPN");
        open.Click += (_, _) => Dispatcher.BeginInvoke(RestoreFromTray);
        var exit = new System.Windows.Forms.ToolStripMenuItem("Exit");
        exit.Click += (_, _) => Dispatcher.BeginInvoke(Close);
        menu.Items.Add(open);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(exit);

        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? System.Drawing.SystemIcons.Application,
            Text = "OrbitVPN — Disconnected",
            Visible = true,
            ContextMenuStrip = menu
        };
        trayIcon.DoubleClick += (_, _) => Dispatcher.BeginInvoke(RestoreFromTray);
    }

    private void HideToTray()
    {
        // Keep the connection and tray icon alive. Stop only visual heartbeats.
        earthTick.Stop();
        ShowInTaskbar = false;
        Hide();
    }

    /// <summary>
    /// Turning Topmost on and off brings the window in front of others without leaving it always on
    /// top.
    /// </summary>
    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        if (!earthTick.IsEnabled) earthTick.Start();
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void UpdateTrayText(string text)
    {
        if (trayIcon is null) return;

        // Windows tray tooltips are limited to 63 characters.
        trayIcon.Text = text.Length <= 63 ? text : text[..63];
    }

    /// <summary>
    /// Back and Front are the two copies of the same item, and A and B index into meshNodes.
    /// </summary>
    private sealed record MeshNodeVisual(Ellipse Back, Ellipse Front, double Latitude, double Longitude);
    private sealed record MeshEdgeVisual(Line Back, Line Front, int A, int B);

    private enum ConnState { Disconnected, Connecting, Connected, Disconnecting }
    private enum Destination { Home, Locations, Usage, More }
}
