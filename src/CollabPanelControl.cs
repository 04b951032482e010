/*
 * Builds the contents of a docked collaboration panel from the plugin's shared connection object
 * and rebuilds them on each call to Refresh. The constructor creates the reusable status bar,
 * project label and user list, then subscribes to connection events and draws once. Those events
 * may arrive off the UI thread, so each handler queues Refresh on the UI thread, and Dispose
 * detaches the same stored handlers. Refresh shows a "Not connected" card unless the connection is
 * live or reconnecting and belongs to this panel's document; otherwise it shows status, project
 * name, a people count and one row per user.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

/// <summary>
/// Docked presence panel, styled after webapp's ToolbarCollab/ProjectPopover.
/// Connection status, project name, "People (N)" header, then each online
/// user as a small avatar/name/status/role row.
/// </summary>
[System.Runtime.InteropServices.Guid("A1B2C3D4-E5F6-4A7B-8C9D-0E1F2A3B4C5D")]
public class CollabPanelControl : Panel
{
    // Palette
    private static readonly Color Prism = Color.FromArgb(75, 101, 245, 255);
    private static readonly Color Aurora = Color.FromArgb(160, 178, 255, 255);
    private static readonly Color BgPanel = Color.FromArgb(45, 45, 48, 255);
    private static readonly Color BgHeader = Color.FromArgb(37, 37, 38, 255);
    private static readonly Color BgCard = Color.FromArgb(51, 51, 55, 255);
    private static readonly Color BgInput = Color.FromArgb(30, 30, 30, 255);
    private static readonly Color BorderSoft = Color.FromArgb(63, 63, 70, 255);
    private static readonly Color TextDim = Color.FromArgb(154, 154, 154, 255);
    private static readonly Color TextFaint = Color.FromArgb(110, 110, 114, 255);
    private static readonly Color StatusGreen = Color.FromArgb(34, 197, 94, 255);
    private static readonly Color StatusAmber = Color.FromArgb(234, 179, 8, 255);
    private static readonly Color StatusRed = Color.FromArgb(239, 68, 68, 255);
    /// <summary>
    /// Serial number of the document this panel reports on; 0 means none was supplied.
    /// </summary>
    private readonly uint _documentSerialNumber;
    private readonly StackLayout _content;
    private readonly StackLayout _userListLayout;
    private readonly Label _connLabel;
    private readonly Label _connDetail;
    private readonly Label _projectLabel;
    private readonly StackLayout _connBar;
    /// <summary>
    /// Set once handlers are attached, so repeated TrySubscribe calls never attach them twice.
    /// </summary>
    private bool _subscribed;
    private Action<string>? _onStatusChanged;
    private Action<UserInfo>? _onUserChanged;

    /// <summary>
    /// Read from the Guid attribute on the class, so the id stays fixed as long as that attribute
    /// does.
    /// </summary>
    public static Guid PanelId => typeof(CollabPanelControl).GUID;

    /// <summary>
    /// The labels and layouts built here are reused on every Refresh rather than rebuilt.
    /// </summary>
    public CollabPanelControl(uint documentSerialNumber = 0)
    {
        _documentSerialNumber = documentSerialNumber;

        // Connection status bar — webapp-styled (live dot + label, full-width tint bg)
        _connLabel = new Label { Text = "● LIVE", TextColor = StatusGreen, Font = BrandFont.Text(10f, semibold: true), TextAlignment = TextAlignment.Left };
        _connDetail = new Label { Text = "Real-time sync active", TextColor = TextDim, Font = BrandFont.Text(9f), TextAlignment = TextAlignment.Left };
        _connBar = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Padding(8, 6),
            Items = { _connLabel, _connDetail }
        };

        // An em dash stands in until a project name is known.
        _projectLabel = new Label { Text = "—", Font = BrandFont.Text(14f, semibold: true), TextAlignment = TextAlignment.Left };
        _userListLayout = new StackLayout { Spacing = 4 };

        _content = new StackLayout
        {
            Spacing = 0,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        BackgroundColor = BgPanel;
        // The scrollable wrapper stretches content to the panel width, so rows fill it
        // horizontally.
        Content = new Scrollable
        {
            Border = BorderType.None,
            ExpandContentWidth = true,
            Content = _content
        };

        // TrySubscribe runs before the first Refresh; if the plugin or its connection is not ready
        // yet, Refresh tries again on each later call.
        TrySubscribe();
        Refresh();
    }

    private void TrySubscribe()
    {
        if (_subscribed)
        {
            return;
        }

        // No connection yet means no subscription; _subscribed stays false so a later attempt can
        // succeed.
        var conn = RhinoCollabPlugin.Instance?.Connection;
        if (conn == null)
        {
            return;
        }

        // Marked before attaching, so a re-entrant call returns early instead of attaching twice.
        _subscribed = true;

        // Connection events can fire off the UI thread, so every refresh is marshalled onto it
        // before touching controls.
        // They are kept so that Dispose can detach them.
        _onStatusChanged = _ => Rhino.RhinoApp.InvokeOnUiThread(Refresh);
        _onUserChanged = _ => Rhino.RhinoApp.InvokeOnUiThread(Refresh);
        conn.ConnectionStatusChanged += _onStatusChanged;
        conn.UserJoined += _onUserChanged;
        conn.UserLeft += _onUserChanged;
        conn.UserIdentityReceived += _onUserChanged;
    }

    protected override void Dispose(bool disposing)
    {
        // Handlers are detached only if they were attached and a connection can still be reached.
        var conn = RhinoCollabPlugin.Instance?.Connection;
        if (_subscribed && conn != null)
        {
            conn.ConnectionStatusChanged -= _onStatusChanged;
            conn.UserJoined -= _onUserChanged;
            conn.UserLeft -= _onUserChanged;
            conn.UserIdentityReceived -= _onUserChanged;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Rebuilds everything from scratch: _content is cleared, then the shared controls are re-added
    /// in display order.
    /// </summary>
    public void Refresh()
    {
        TrySubscribe();
        _content.Items.Clear();

        var conn = RhinoCollabPlugin.Instance?.Connection;
        var plugin = RhinoCollabPlugin.Instance;

        // Check if our document is connected
        var isOurs = false;
        // Any state other than connected or reconnecting shows the not-connected card.
        if (conn != null && (conn.IsConnected || conn.IsReconnecting))
        {
            // With the default serial 0, isOurs stays false, so such a panel always shows the
            // not-connected card.
            if (_documentSerialNumber != 0)
            {
                try
                {
                    // Reads the plugin's private _connectedDocSerialNumber by reflection and
                    // compares it with this panel's serial; a missing field or any exception
                    // leaves isOurs false.
                    var serialField = typeof(RhinoCollabPlugin).GetField("_connectedDocSerialNumber", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (serialField != null)
                    {
                        isOurs = (uint)serialField.GetValue(plugin)! == _documentSerialNumber;
                    }
                }
                catch
                {
                    // reflection failed — fall back to showing disconnected
                }
            }
        }

        if (conn == null || (!conn.IsConnected && !conn.IsReconnecting) || !isOurs)
        {
            _content.Items.Add(new StackLayout
            {
                Padding = new Padding(12, 20),
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    new Label { Text = "Not connected", TextColor = TextFaint, Font = BrandFont.Text(11f), TextAlignment = TextAlignment.Center },
                    new Label { Text = "Open RhinoCollab to join a project", TextColor = TextFaint, Font = BrandFont.Text(9f), TextAlignment = TextAlignment.Center }
                }
            });
            return;
        }

        // --- Connection status bar ---
        var connState = conn.ConnectionState;
        // ConnectionState is compared as a string: "Connected" gives green, "Reconnecting" amber,
        // and any other value falls through to red.
        if (connState == "Connected")
        {
            _connLabel.Text = "● LIVE";
            _connLabel.TextColor = StatusGreen;
            _connDetail.Text = "Real-time sync active";
            _connDetail.TextColor = TextDim;
            // The last argument is alpha, so 15 out of 255 gives a faint green tint behind the
            // bar.
            _connBar.BackgroundColor = Color.FromArgb(34, 197, 94, 15);
        }
        else if (connState == "Reconnecting")
        {
            _connLabel.Text = "● RECONNECTING";
            _connLabel.TextColor = StatusAmber;
            _connDetail.Text = "Connection unstable...";
            _connDetail.TextColor = StatusAmber;
            _connBar.BackgroundColor = Color.FromArgb(234, 179, 8, 20);
        }
        else
        {
            _connLabel.Text = "● CONNECTION LOST";
            _connLabel.TextColor = StatusRed;
            _connDetail.Text = "Sync paused";
            _connDetail.TextColor = StatusRed;
            _connBar.BackgroundColor = Color.FromArgb(239, 68, 68, 20);
        }
        // The bar is the same instance each time, so it is re-added after being cleared above.
        _content.Items.Add(_connBar);

        // --- Project info ---
        _content.Items.Add(new Panel { Height = 4 });
        // A null project name shows an em dash.
        _projectLabel.Text = conn.CurrentProjectName ?? "—";
        _content.Items.Add(new StackLayout
        {
            Padding = new Padding(12, 0),
            Spacing = 2,
            Items = { new Label { Text = "Project", TextColor = TextDim, Font = BrandFont.Text(10f), TextAlignment = TextAlignment.Left }, _projectLabel }
        });

        // --- Divider ---
        _content.Items.Add(new Panel { Height = 6 });
        _content.Items.Add(new Panel { Height = 1, BackgroundColor = BorderSoft });
        _content.Items.Add(new Panel { Height = 6 });

        // --- People section (webapp: "People (N)") ---
        var userCount = 1 + conn.OnlineUsers.Count;
        // The count is the local user plus the remote users; for example 2 remote users give
        // "People (3)".
        _content.Items.Add(new StackLayout
        {
            Padding = new Padding(12, 0),
            Items =
            {
                new Label
                {
                    Text = $"People ({userCount})",
                    Font = BrandFont.Text(11f, semibold: true),
                    TextAlignment = TextAlignment.Left
                }
            }
        });

        _content.Items.Add(new Panel { Height = 4 });

        // User list — own user first, then remote users
        _userListLayout.Items.Clear();

        // The local user comes first, with its status text and colour following the same three-way
        // state mapping as the status bar.
        if (conn.MyIdentity != null)
        {
            _userListLayout.Items.Add(CreatePersonRow(
                conn.MyIdentity.Username, "(you)",
                connState == "Connected" ? "Online" : (connState == "Reconnecting" ? "Reconnecting..." : "Connection lost"),
                connState == "Connected" ? StatusGreen : (connState == "Reconnecting" ? StatusAmber : StatusRed),
                "OWNER"));
        }

        // Every remote user shows as Online with the EDITOR role; only the local user is given
        // OWNER.
        foreach (var user in conn.OnlineUsers)
        {
            _userListLayout.Items.Add(CreatePersonRow(user.Username, null, "Online", StatusGreen, "EDITOR"));
        }

        // The empty-state hint appears only when the local identity is known and no one else is
        // online.
        if (conn.OnlineUsers.Count == 0 && conn.MyIdentity != null)
        {
            _userListLayout.Items.Add(new Label
            {
                Text = "No other collaborators online",
                TextColor = TextFaint,
                Font = BrandFont.Text(9f),
                TextAlignment = TextAlignment.Center
            });
        }

        _content.Items.Add(new StackLayout
        {
            Padding = new Padding(12, 0),
            Items = { _userListLayout }
        });
    }

    /// <summary>Build a webapp-style presence row: avatar + name + status dot + role.</summary>
    private static Panel CreatePersonRow(string name, string? suffix, string status, Color statusColor, string role)
    {
        var avatarColor = GetAvatarColor(name);
        // Uses the first character uppercased, or "?" for an empty name.
        var initial = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";

        // Avatar: 20px coloured square with the user's initial
        var avatar = new Drawable
        {
            Size = new Size(20, 20)
        };
        // The paint handler runs on every redraw, measuring the initial each time to centre it in
        // the 20 by 20 square.
        avatar.Paint += (s, pe) =>
        {
            pe.Graphics.FillRectangle(avatarColor, 0, 0, 20, 20);
            var font = BrandFont.Text(9.0f, semibold: true);
            var size = pe.Graphics.MeasureString(font, initial);
            // Centring example: a glyph 6 wide and 12 tall is drawn at (7, 4).
            pe.Graphics.DrawText(font, Colors.White, (20 - size.Width) / 2, (20 - size.Height) / 2, initial);
        };

        // Name + suffix
        var displayName = suffix != null ? $"{name} {suffix}" : name;
        var nameLabel = new Label { Text = displayName, Font = BrandFont.Text(11f), TextAlignment = TextAlignment.Left };

        // Status dot + text
        var statusLabel = new Label { Text = "● " + status, TextColor = statusColor, Font = BrandFont.Text(9f), TextAlignment = TextAlignment.Left };

        // Role badge
        var roleLabel = new Label { Text = role, TextColor = TextDim, Font = BrandFont.Text(8f, semibold: true), TextAlignment = TextAlignment.Left };

        // The middle column is given the extra width, keeping the avatar at the left and the role
        // badge at the right.
        var row = new Panel
        {
            BackgroundColor = BgCard,
            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(6, 5),
                Items =
                {
                    avatar,
                    new StackLayoutItem(new StackLayout
                    {
                        Spacing = 1,
                        Items = { nameLabel, statusLabel }
                    }, expand: true),
                    roleLabel
                }
            }
        };

        return row;
    }

    /// <summary>Webapp-style avatar colour palette, picked by a hash of the name.</summary>
    private static Color GetAvatarColor(string name)
    {
        // An empty name always gets the Prism colour.
        if (string.IsNullOrEmpty(name)) return Prism;
        var colors = new[]
        {
            Color.FromArgb(75, 101, 245, 255), Color.FromArgb(245, 158, 11, 255),
            Color.FromArgb(16, 185, 129, 255), Color.FromArgb(168, 85, 247, 255),
            Color.FromArgb(239, 68, 68, 255), Color.FromArgb(6, 182, 212, 255),
        };
        int hash = 0;
        // Folds characters as hash times 31 plus the character code; for "Al", 65 becomes 65 times
        // 31 plus 108, which is 2123.
        foreach (var c in name) hash = hash * 31 + c;
        // The absolute value modulo 6 picks a palette slot; 2123 modulo 6 is 5, the cyan entry, so
        // a given name always gets the same colour.
        return colors[System.Math.Abs(hash) % colors.Length];
    }
}
