/*
 * Keeps one panel, _body, whose content is swapped among three sections built once in the
 * constructor: sign-in, then the project list, then the live session. Sign-in and join run their
 * network calls through Task.Run, and sign-in keeps the server URL, token and project list in
 * fields for the later join. The constructor subscribes to the connection's status and people
 * events and the Closed handler removes them again. Both handlers move to the UI thread before
 * they touch controls, and the people list is always rebuilt whole from the connection's current
 * state.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace RhinoCollab.Plugin;

/// <summary>
/// The floating window: sign in, pick a project and join it, then the live session with its
/// people, the camera and lock switches and Disconnect. Joining goes through the plugin's
/// JoinProjectAsync, the same join CollabConnect uses.
/// </summary>
public class CollabForm : Form
{
    /// <summary>
    /// Set by the constructor and cleared by the Closed handler.
    /// </summary>
    public static CollabForm? Instance { get; private set; }

    private readonly RhinoCollabPlugin _plugin = RhinoCollabPlugin.Instance;
    private readonly Panel _body = new();
    private readonly TextBox _serverBox = new() { PlaceholderText = "http://127.0.0.1:5000" };
    private readonly TextBox _emailBox = new() { PlaceholderText = "Email" };
    private readonly PasswordBox _passwordBox = new();
    private readonly Label _error = new() { TextColor = DesignTokens.Danger, Wrap = WrapMode.Word };
    private readonly ProjectListView _projectList = new();
    private readonly CountChip _projectCount = new();
    private readonly MonoProgressBar _progress = new() { Visible = false };
    private readonly LiveStatusBar _status = new();
    private readonly StackLayout _people = new() { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly CountChip _peopleCount = new();
    private readonly ToggleSwitch _camerasSwitch = new();
    private readonly ToggleSwitch _locksSwitch = new() { Checked = true };
    /// <summary>
    /// These three are set only after both login and the project fetch succeed; JoinSelectedAsync
    /// reads all three.
    /// </summary>
    private List<ProjectInfo> _projects = new();
    private string _serverUrl = "";
    private string _token = "";

    public CollabForm()
    {
        Instance = this;
        Title = "RhinoCollab";
        MinimumSize = new Size(360, 480);
        BackgroundColor = DesignTokens.BgApp;
        Padding = new Padding(20);

        var signIn = new MonoButton("Sign in", MonoButtonVariant.Primary);
        signIn.Click += async (_, _) => await SignInAsync();
        var join = new MonoButton("Join project", MonoButtonVariant.Primary);
        join.Click += async (_, _) => await JoinSelectedAsync();
        _projectList.Activated += async (_, _) => await JoinSelectedAsync();
        _status.DisconnectClicked += (_, _) => _plugin.SaveDisconnectAndClose();
        _camerasSwitch.CheckedChanged += (_, _) => _plugin.ToggleCameras();
        // _locksSwitch was checked by its field initializer before this handler existed, so
        // construction sends nothing to the plugin.
        _locksSwitch.CheckedChanged += (_, _) => _plugin.SetLockConduitEnabled(_locksSwitch.Checked);

        // The three sections are built once and only swapped into _body later, so each keeps its
        // typed text and list between swaps.
        SignInSection = Section(
            Field("SERVER", _serverBox), Field("EMAIL", _emailBox), Field("PASSWORD", _passwordBox), signIn);
        ProjectsSection = Section(
            Caption("PROJECTS", _projectCount), new RoundedBox(_projectList), join, _progress);
        SessionSection = Section(
            _status, Caption("PEOPLE", _peopleCount), _people,
            Switch("Share cameras", _camerasSwitch), Switch("Show locks", _locksSwitch));

        Content = new StackLayout
        {
            Spacing = 16,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { SyncMark.Create(), new Label { Text = "RhinoCollab", Font = BrandFont.Wordmark(18f), TextColor = DesignTokens.Paper } }
                },
                new StackLayoutItem(_body, expand: true),
                _error
            }
        };

        // Kept in a local so the Closed handler unsubscribes from this same connection object.
        var connection = _plugin.Connection;
        connection.ConnectionStatusChanged += OnStatusChanged;
        connection.UserIdentityReceived += OnPeopleChanged;
        connection.UserJoined += OnPeopleChanged;
        connection.UserLeft += OnPeopleChanged;
        // Without these removals the connection would keep calling into a closed form.
        Closed += (_, _) =>
        {
            connection.ConnectionStatusChanged -= OnStatusChanged;
            connection.UserIdentityReceived -= OnPeopleChanged;
            connection.UserJoined -= OnPeopleChanged;
            connection.UserLeft -= OnPeopleChanged;
            Instance = null;
        };

        // Reopening the window while still connected goes straight to the session view.
        _body.Content = connection.IsConnected ? SessionSection : SignInSection;
        RefreshPeople();
    }

    private Control SignInSection { get; }
    private Control ProjectsSection { get; }
    private Control SessionSection { get; }

    private static StackLayout Section(params Control[] controls)
    {
        var layout = new StackLayout { Spacing = 10, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        foreach (var control in controls) layout.Items.Add(control);
        return layout;
    }

    private static Control Field(string caption, Control input) => Section(
        new Label { Text = BrandFont.Track(caption), Font = BrandFont.TextMediumWeight(9f), TextColor = DesignTokens.TextSecondary },
        new RoundedField(input));

    private static Control Caption(string caption, CountChip chip) => new StackLayout
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { new Label { Text = BrandFont.Track(caption), Font = BrandFont.TextMediumWeight(9f), TextColor = DesignTokens.TextSecondary }, chip }
    };

    private static Control Switch(string caption, ToggleSwitch toggle) => new StackLayout
    {
        Orientation = Orientation.Horizontal,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items = { new StackLayoutItem(new Label { Text = caption, Font = BrandFont.Text(11f), TextColor = DesignTokens.Paper }, expand: true), toggle }
    };

    private async Task SignInAsync()
    {
        _error.Text = "";
        try
        {
            var connection = _plugin.Connection;
            var serverUrl = (_serverBox.Text ?? "").Trim().TrimEnd('/');
            // Null boxes send empty strings; a failure in either call lands in the catch and
            // leaves the form on the sign-in section.
            var login = await Task.Run(() => connection.LoginAsync(serverUrl, _emailBox.Text ?? "", _passwordBox.Text ?? ""));
            _projects = await Task.Run(() => connection.FetchProjectsAsync(serverUrl, login.Token));
            _serverUrl = serverUrl;
            _token = login.Token;
            _projectList.Clear();
            // Rows are keyed by project Id, which JoinSelectedAsync matches against SelectedKey.
            foreach (var project in _projects) _projectList.Add(project.Name, project.Id);
            _projectCount.Count = _projects.Count;
            _body.Content = ProjectsSection;
        }
        catch (Exception ex)
        {
            _error.Text = ex.Message;
        }
    }

    private async Task JoinSelectedAsync()
    {
        // No selection, or a key not in _projects, finds nothing and the join is skipped silently.
        var project = _projects.FirstOrDefault(p => p.Id == _projectList.SelectedKey);
        if (project == null) return;
        _error.Text = "";
        _progress.Caption = "Joining " + project.Name;
        // A fixed half-full bar with a caption; it does not track progress.
        _progress.Value = 50;
        _progress.Visible = true;
        try
        {
            await Task.Run(() => _plugin.JoinProjectAsync(_serverUrl, _token, project));
            // Reached only when the join did not throw; on failure the project list stays with the
            // message shown.
            _body.Content = SessionSection;
            RefreshPeople();
        }
        catch (Exception ex)
        {
            _error.Text = ex.Message;
        }
        finally
        {
            // Hidden whether the join succeeded or failed.
            _progress.Visible = false;
        }
    }

    private void OnStatusChanged(string status) => RhinoApp.InvokeOnUiThread(new Action(() =>
    {
        // "Connected" and "Reconnecting" map directly, "Disconnected: timeout" gives Disconnected,
        // and anything else, plain "Disconnected" included, gives Ended.
        _status.State = status == "Connected" ? LiveStatusBar.LiveState.Connected
            : status == "Reconnecting" ? LiveStatusBar.LiveState.Reconnecting
            : status.StartsWith("Disconnected: ") ? LiveStatusBar.LiveState.Disconnected
            : LiveStatusBar.LiveState.Ended;
        // Only the plain "Disconnected" status returns to sign-in; "Disconnected: …" keeps the
        // session view.
        if (status == "Disconnected") _body.Content = SignInSection;
        RefreshPeople();
    }));

    /// <summary>
    /// The user argument is ignored: any join, leave or identity event rebuilds the whole list.
    /// </summary>
    private void OnPeopleChanged(UserInfo user) => RhinoApp.InvokeOnUiThread(new Action(RefreshPeople));

    private void RefreshPeople()
    {
        var connection = _plugin.Connection;
        _people.Items.Clear();
        // The own card comes first, with the signed-in role when LoggedInUser is set and an empty
        // role otherwise.
        if (connection.MyIdentity != null)
            _people.Items.Add(new UserCardView("", connection.MyIdentity.Username, true, "Online", DesignTokens.Ok, connection.LoggedInUser?.Role ?? ""));
        List<UserInfo> others;
        // The cards are built from a copy taken while holding the list's lock, not from the live
        // list.
        lock (connection.OnlineUsers) others = connection.OnlineUsers.ToList();
        foreach (var user in others)
            _people.Items.Add(new UserCardView("", user.Username, false, "Online", DesignTokens.Ok, ""));
        // Three other users plus a known own identity give 4; before the identity arrives the
        // count is 3.
        _peopleCount.Count = others.Count + (connection.MyIdentity != null ? 1 : 0);
    }
}
