/*
 * Drives the launcher window. It lists apps fetched from the server, installs them under a per-app
 * folder, launches them, and handles Discord sign-in, friends, friend requests, game invites and
 * Rich Presence. Each UI action is an AsyncRelayCommand whose can-execute predicate reads the
 * shared _isBusy flag and the current session, so state changes are followed by
 * RefreshCommandStates. Setting SelectedApp triggers the image slideshow, version and release
 * text, install state and Discord settings. An install either patches only changed files, found by
 * comparing SHA-256 hashes with the server's package manifest, or clears the folder and extracts a
 * full zip. A version marker file records what is on disk. InitializeAsync sets the settings and
 * restores any saved session before the first app load.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using FartLauncher.Commands;
using FartLauncher.Models;
using FartLauncher.Services;

namespace FartLauncher.ViewModels;

public class MainViewModel : ObservableObject
{
    /// <summary>
    /// Marker file written into each app folder after a successful install. Its trimmed text is the
    /// installed version, which is compared with the manifest version to choose Download, Update or
    /// Reinstall. ClearInstallDirectory keeps it, and local hashing skips it.
    /// </summary>
    private const string InstalledVersionFileName = "installed-version.txt";

    private readonly LauncherApiClient _apiClient;
    private readonly LauncherAuthService _authService;
    private readonly DispatcherTimer _slideshowTimer;
    private readonly DiscordRichPresenceService _discordRichPresenceService = new();
    /// <summary>
    /// Invite ids already returned by GetNewPendingInvitesAsync, so each invite is reported once
    /// across polls. Matching ignores case. The set is emptied on sign-in, on sign-out and whenever
    /// there is no session, and an id is removed once it has been answered.
    /// </summary>
    private readonly HashSet<string> _seenInviteIds = new(StringComparer.OrdinalIgnoreCase);
    private AppManifest? _selectedApp;
    /// <summary>
    /// Discord settings for the currently selected app, written by RefreshDiscordStateAsync. It is
    /// null when signed out, when no app is selected or when the fetch failed. The download path
    /// checks its Enabled flag before queuing presence updates.
    /// </summary>
    private DiscordAppSettings? _selectedDiscordSettings;
    /// <summary>
    /// Replaced by InitializeAsync and ApplySettings. Its DownloadLocation is the root under which
    /// each app gets a folder named by its id.
    /// </summary>
    private LauncherSettings _settings = new();
    /// <summary>
    /// The session validated against the server by ApplySessionAsync. Null means signed out, and
    /// most can-execute predicates and friend operations are gated on it.
    /// </summary>
    private AuthSession? _currentSession;
    /// <summary>
    /// Absolute image URLs for the selected app. The index points at the one currently shown and is
    /// reset to 0 whenever the list is rebuilt.
    /// </summary>
    private List<string> _selectedImageUrls = [];
    private int _selectedImageIndex;
    private string _selectedImageUrl = string.Empty;
    private string _statusMessage = "Loading apps...";
    private string _downloadButtonText = "Download";
    private string _discordStatusText = "Public apps are available without Discord login.";
    private string _versionText = string.Empty;
    private string _releaseHistoryText = string.Empty;
    private string _userDisplayText = "Not signed in";
    private string _authButtonText = "Log In";
    private string _avatarUrl = string.Empty;
    private string _onlineStatusText = "Online";
    private string _downloadLocationText = string.Empty;
    private string _friendSearchQuery = string.Empty;
    private FriendSearchResult? _selectedFriendSearchResult;
    private FriendRequestItem? _selectedIncomingFriendRequest;
    private double _downloadProgress;
    private bool _showLoginButton = true;
    private bool _showUserProfile;
    private bool _showUserMenu;
    private bool _showFriendSearchPanel;
    /// <summary>
    /// Busy flag set around initialization, download, login and refresh. While it is true, every
    /// can-execute predicate returns false, which keeps those long operations from overlapping. The
    /// friend, status and logout actions do not set it.
    /// </summary>
    private bool _isBusy;

    public ObservableCollection<AppManifest> Apps { get; } = [];

    public ObservableCollection<FriendListItem> Friends { get; } = [];

    public ObservableCollection<FriendSearchResult> FriendSearchResults { get; } = [];

    public ObservableCollection<FriendRequestItem> IncomingFriendRequests { get; } = [];

    public ObservableCollection<FriendRequestItem> OutgoingFriendRequests { get; } = [];

    public MainViewModel(LauncherApiClient apiClient, LauncherAuthService authService)
    {
        _apiClient = apiClient;
        _authService = authService;
        // The slideshow advances every four seconds. UpdateSelectedImages starts it only when the
        // selected app has more than one image.
        _slideshowTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4)
        };
        _slideshowTimer.Tick += (_, _) => AdvanceSlideshow();

        // Each command pairs an action with a predicate. Predicates are re-evaluated only when
        // RaiseCanExecuteChanged is called, which is why state changes are followed by
        // RefreshCommandStates or a targeted raise.
        DownloadCommand = new AsyncRelayCommand(DownloadSelectedAppAsync, CanDownloadSelectedApp);
        LaunchCommand = new AsyncRelayCommand(LaunchSelectedAppAsync, CanLaunchSelectedApp);
        LoginCommand = new AsyncRelayCommand(LoginAsync, CanLogin);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync, CanLogout);
        OpenAdminDashboardCommand = new AsyncRelayCommand(OpenAdminDashboardAsync, CanOpenAdminDashboard);
        RefreshCommand = new AsyncRelayCommand(RefreshAppsAsync, CanRefresh);
        ToggleUserMenuCommand = new AsyncRelayCommand(ToggleUserMenuAsync, CanToggleUserMenu);
        ToggleFriendSearchCommand = new AsyncRelayCommand(ToggleFriendSearchAsync, CanToggleFriendSearch);
        SearchUsersCommand = new AsyncRelayCommand(SearchUsersAsync, CanSearchUsers);
        AddSelectedFriendCommand = new AsyncRelayCommand(AddSelectedFriendAsync, CanAddSelectedFriend);
        CycleOnlineStatusCommand = new AsyncRelayCommand(CycleOnlineStatusAsync, CanCycleOnlineStatus);
        AcceptFriendRequestCommand = new AsyncRelayCommand(AcceptFriendRequestAsync, CanRespondToIncomingRequest);
        IgnoreFriendRequestCommand = new AsyncRelayCommand(IgnoreFriendRequestAsync, CanRespondToIncomingRequest);
    }

    public AppManifest? SelectedApp
    {
        get => _selectedApp;
        set
        {
            // SetProperty returns false for an equal value, so reselecting the same app does not
            // refetch images, install state or Discord settings.
            if (!SetProperty(ref _selectedApp, value))
            {
                return;
            }

            UpdateSelectedImages(value);
            VersionText = value is null ? string.Empty : $"Version {value.Version}";
            ReleaseHistoryText = BuildReleaseHistory(value);
            // These two refreshes are not awaited, so the setter returns at once.
            // RefreshDiscordStateAsync checks after its await whether the selection changed
            // meanwhile and drops stale results.
            _ = RefreshSelectedAppStateAsync();
            _ = RefreshDiscordStateAsync(value);
            RefreshCommandStates();
        }
    }

    public string SelectedImageUrl
    {
        get => _selectedImageUrl;
        private set => SetProperty(ref _selectedImageUrl, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string DownloadButtonText
    {
        get => _downloadButtonText;
        private set => SetProperty(ref _downloadButtonText, value);
    }

    public string DiscordStatusText
    {
        get => _discordStatusText;
        private set => SetProperty(ref _discordStatusText, value);
    }

    public string VersionText
    {
        get => _versionText;
        private set => SetProperty(ref _versionText, value);
    }

    public string ReleaseHistoryText
    {
        get => _releaseHistoryText;
        private set => SetProperty(ref _releaseHistoryText, value);
    }

    public string UserDisplayText
    {
        get => _userDisplayText;
        private set => SetProperty(ref _userDisplayText, value);
    }

    public string AuthButtonText
    {
        get => _authButtonText;
        private set => SetProperty(ref _authButtonText, value);
    }

    public string AvatarUrl
    {
        get => _avatarUrl;
        private set => SetProperty(ref _avatarUrl, value);
    }

    public string OnlineStatusText
    {
        get => _onlineStatusText;
        private set => SetProperty(ref _onlineStatusText, value);
    }

    public string DownloadLocationText
    {
        get => _downloadLocationText;
        private set => SetProperty(ref _downloadLocationText, value);
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => SetProperty(ref _downloadProgress, value);
    }

    public bool ShowLoginButton
    {
        get => _showLoginButton;
        private set => SetProperty(ref _showLoginButton, value);
    }

    public bool ShowUserProfile
    {
        get => _showUserProfile;
        private set => SetProperty(ref _showUserProfile, value);
    }

    public bool ShowUserMenu
    {
        get => _showUserMenu;
        set => SetProperty(ref _showUserMenu, value);
    }

    public bool ShowFriendSearchPanel
    {
        get => _showFriendSearchPanel;
        private set => SetProperty(ref _showFriendSearchPanel, value);
    }

    public string FriendSearchQuery
    {
        get => _friendSearchQuery;
        set
        {
            if (!SetProperty(ref _friendSearchQuery, value))
            {
                return;
            }

            SearchUsersCommand.RaiseCanExecuteChanged();
        }
    }

    public FriendSearchResult? SelectedFriendSearchResult
    {
        get => _selectedFriendSearchResult;
        set
        {
            if (!SetProperty(ref _selectedFriendSearchResult, value))
            {
                return;
            }

            // Whether Add is enabled depends on the selected result and its IsAlreadyFriend flag,
            // so selection changes must re-query the command.
            AddSelectedFriendCommand.RaiseCanExecuteChanged();
        }
    }

    public FriendRequestItem? SelectedIncomingFriendRequest
    {
        get => _selectedIncomingFriendRequest;
        set
        {
            if (!SetProperty(ref _selectedIncomingFriendRequest, value))
            {
                return;
            }

            // Accept and Ignore share one predicate that needs a selected incoming request, so
            // both are re-queried together.
            AcceptFriendRequestCommand.RaiseCanExecuteChanged();
            IgnoreFriendRequestCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// This is computed from the collection and raises no change notification by itself. Every
    /// method that refills or clears IncomingFriendRequests calls OnPropertyChanged for it
    /// explicitly.
    /// </summary>
    public int IncomingFriendRequestCount => IncomingFriendRequests.Count;

    /// <summary>
    /// Bindings learn of changes only through the explicit OnPropertyChanged calls in
    /// ApplySessionAsync and ApplySignedOutState, since _currentSession has no notifying setter.
    /// </summary>
    public bool IsAdmin => _currentSession?.IsAdmin == true;

    public LauncherSettings CurrentSettings => _settings;

    public AsyncRelayCommand DownloadCommand { get; }

    public AsyncRelayCommand LaunchCommand { get; }

    public AsyncRelayCommand LoginCommand { get; }

    public AsyncRelayCommand LogoutCommand { get; }

    public AsyncRelayCommand OpenAdminDashboardCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand ToggleUserMenuCommand { get; }

    public AsyncRelayCommand ToggleFriendSearchCommand { get; }

    public AsyncRelayCommand SearchUsersCommand { get; }

    public AsyncRelayCommand AddSelectedFriendCommand { get; }

    public AsyncRelayCommand CycleOnlineStatusCommand { get; }

    public AsyncRelayCommand AcceptFriendRequestCommand { get; }

    public AsyncRelayCommand IgnoreFriendRequestCommand { get; }

    /// <summary>
    /// Raised for user-facing toasts. Handlers run synchronously on whichever thread calls
    /// RaiseNotification.
    /// </summary>
    public event Action<LauncherNotification>? NotificationRaised;

    /// <summary>
    /// Stores the settings, then restores a saved session if there is one and loads the app list.
    /// ApplySessionAsync validates the saved token against the server and throws if the server no
    /// longer recognizes it, which lands in the catch below. With no saved session the launcher
    /// goes straight to signed-out browsing of public apps.
    /// </summary>
    public async Task InitializeAsync(LauncherSettings settings)
    {
        _settings = settings;
        DownloadLocationText = _settings.DownloadLocation;
        try
        {
            _isBusy = true;
            RefreshCommandStates();

            var savedSession = await _authService.LoadSessionAsync();
            if (savedSession is null)
            {
                ApplySignedOutState("Browsing public apps.");
                await LoadAppsAsync();
                return;
            }

            await ApplySessionAsync(savedSession);
            await LoadAppsAsync();
        }
        catch (Exception ex)
        {
            // A server that cannot be reached has not refused the saved login, so it stays for the next start.
            if (ex is not HttpRequestException { StatusCode: null })
            {
                // Any other failure discards the saved login, including an HTTP error that carries
                // a status code and the InvalidOperationException from ApplySessionAsync.
                await _authService.ClearSessionAsync();
            }

            ApplySignedOutState($"Unable to restore login: {ex.Message}");
            // The signed-out reset cleared Apps, so the public list is fetched again. A second
            // failure is swallowed so that initialization still completes and the restore error
            // stays in the status line.
            try
            {
                await LoadAppsAsync();
            }
            catch
            {
            }
        }
        finally
        {
            // Runs on every path, so commands are re-enabled even after a failed restore.
            _isBusy = false;
            RefreshCommandStates();
        }
    }

    /// <summary>
    /// A new download location changes every app folder path. The selected app's install state is
    /// therefore recomputed, without awaiting it, and launch availability is re-queried.
    /// </summary>
    public void ApplySettings(LauncherSettings settings)
    {
        _settings = settings;
        DownloadLocationText = _settings.DownloadLocation;
        _ = RefreshSelectedAppStateAsync();
        RefreshCommandStates();
    }

    private bool CanDownloadSelectedApp()
    {
        return !_isBusy && SelectedApp is not null;
    }

    private bool CanLaunchSelectedApp()
    {
        if (_isBusy || SelectedApp is null)
        {
            return false;
        }

        // Launch is enabled only when the target file exists on disk. A manifest without
        // LaunchExecutable yields a path that does not exist, so launch stays disabled for it.
        return File.Exists(GetLaunchExecutablePath(SelectedApp));
    }

    private bool CanLogin()
    {
        return !_isBusy && _currentSession is null;
    }

    private bool CanLogout()
    {
        return !_isBusy && _currentSession is not null;
    }

    private bool CanOpenAdminDashboard()
    {
        return !_isBusy && _currentSession?.IsAdmin == true;
    }

    private bool CanRefresh()
    {
        return !_isBusy;
    }

    private bool CanToggleUserMenu()
    {
        return !_isBusy && _currentSession is not null;
    }

    private bool CanToggleFriendSearch()
    {
        return !_isBusy && _currentSession is not null;
    }

    private bool CanSearchUsers()
    {
        return !_isBusy && _currentSession is not null;
    }

    private bool CanAddSelectedFriend()
    {
        // Search results already flagged as friends cannot be added, so selecting one disables the
        // Add command.
        return !_isBusy
            && _currentSession is not null
            && SelectedFriendSearchResult is not null
            && !SelectedFriendSearchResult.IsAlreadyFriend;
    }

    private bool CanCycleOnlineStatus()
    {
        return !_isBusy && _currentSession is not null;
    }

    private bool CanRespondToIncomingRequest()
    {
        return !_isBusy
            && _currentSession is not null
            && SelectedIncomingFriendRequest is not null;
    }

    private async Task DownloadSelectedAppAsync()
    {
        // SelectedApp is captured once, so a selection change during the awaits below does not
        // switch which app is installed.
        var app = SelectedApp;
        if (app is null)
        {
            return;
        }

        try
        {
            _isBusy = true;
            DownloadProgress = 0;
            StatusMessage = $"Downloading {app.Name}...";
            RefreshCommandStates();

            var appDirectory = GetAppDirectory(app.Id);
            var packagePath = Path.Combine(appDirectory, $"{app.Id}.zip");
            var versionPath = GetInstalledVersionPath(app.Id);
            // Read before the folder is created. It is null when no marker exists, such as on a
            // fresh install.
            var installedVersion = await ReadInstalledVersionAsync(app.Id);
            Directory.CreateDirectory(appDirectory);
            // Progress<T> captures the synchronization context at construction, here the UI
            // context, so progress reports update DownloadProgress on that context.
            var progress = new Progress<double>(value => DownloadProgress = value);

            if (_selectedDiscordSettings?.Enabled == true)
            {
                QueueDiscordPresenceUpdate(() => _discordRichPresenceService.UpdateDownloadingPresenceAsync(app, _selectedDiscordSettings));
            }

            // A delta update is tried only when a marker exists and differs from the manifest
            // version. For example, installed 1.2 with manifest 1.3 tries a delta, while equal
            // versions or a missing marker take the full reinstall below.
            var appliedDeltaUpdate = !string.IsNullOrWhiteSpace(installedVersion) &&
                                     !string.Equals(installedVersion, app.Version, StringComparison.OrdinalIgnoreCase);

            if (appliedDeltaUpdate)
            {
                // Returns false when the server has no package manifest or it lists no files,
                // which falls back to a full install. Exceptions thrown inside it go to the catch
                // below and do not fall back.
                appliedDeltaUpdate = await TryApplyDeltaUpdateAsync(app, installedVersion, appDirectory, versionPath);
            }

            if (!appliedDeltaUpdate)
            {
                // The full install removes everything except the package zip, the version marker
                // and excluded paths, then downloads and extracts the zip over the folder. The
                // marker is written last, so a failure earlier leaves the previous marker, or
                // none, on disk.
                ClearInstallDirectory(appDirectory, packagePath, versionPath, app.Exclusions);

                await _apiClient.DownloadPackageAsync(app, packagePath, progress);
                ZipFile.ExtractToDirectory(packagePath, appDirectory, overwriteFiles: true);
                File.Delete(packagePath);
                await File.WriteAllTextAsync(versionPath, app.Version);
            }

            DownloadButtonText = "Reinstall";
            StatusMessage = $"{app.Name} installed to {appDirectory}";
            RaiseNotification("Install Complete", $"{app.Name} is ready to launch.");
            // Re-reads the marker from disk to set the button text. This also replaces the status
            // message set just above with the installed version.
            await RefreshSelectedAppStateAsync();
            if (_selectedDiscordSettings?.Enabled == true)
            {
                // The lambda reads SelectedApp when it runs, so it reflects the selection at that
                // time rather than the app that was installed.
                QueueDiscordPresenceUpdate(() => _discordRichPresenceService.UpdateBrowsingPresenceAsync(SelectedApp, _selectedDiscordSettings));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Download failed: {ex.Message}";
            RaiseNotification("Install Failed", ex.Message);
        }
        finally
        {
            _isBusy = false;
            RefreshCommandStates();
        }
    }

    private async Task LaunchSelectedAppAsync()
    {
        if (SelectedApp is null)
        {
            return;
        }

        // A plain launch passes empty arguments. Invite launches pass the invite's arguments
        // through RespondToInviteAsync.
        await LaunchAppAsync(SelectedApp, string.Empty);
    }

    private async Task LoginAsync()
    {
        try
        {
            _isBusy = true;
            StatusMessage = "Waiting for Discord sign-in...";
            RefreshCommandStates();

            // The session is applied, which validates the token and sets the bearer header, before
            // it is saved. A login the server rejects is therefore never persisted.
            var session = await _authService.LoginAsync(_apiClient.BaseAddress);
            await ApplySessionAsync(session);
            await _authService.SaveSessionAsync(session);
            await LoadAppsAsync();
            RaiseNotification("Signed In", $"Welcome back, {UserDisplayText}.");
        }
        catch (Exception ex)
        {
            ApplySignedOutState($"Login failed: {ex.Message}");
            // ApplySignedOutState cleared the list, so public apps are reloaded. The failure
            // message is set again afterwards because LoadAppsAsync replaces StatusMessage with
            // its own summary.
            try
            {
                await LoadAppsAsync();
                StatusMessage = $"Login failed: {ex.Message}";
            }
            catch
            {
            }
        }
        finally
        {
            _isBusy = false;
            RefreshCommandStates();
        }
    }

    private async Task LogoutAsync()
    {
        // The stored session and the bearer token are removed before the reload, so the list
        // fetched next is the public one.
        await _authService.ClearSessionAsync();
        _apiClient.SetBearerToken(null);
        _currentSession = null;
        Apps.Clear();
        SelectedApp = null;
        await _discordRichPresenceService.DisconnectAsync();
        ApplySignedOutState("Signed out. Public apps are still available.");
        await LoadAppsAsync();
        RaiseNotification("Signed Out", "You have been signed out.");
        RefreshCommandStates();
    }

    /// <summary>
    /// Closing the menu also hides friend search. Opening it refreshes friends and requests in the
    /// background without awaiting them.
    /// </summary>
    private Task ToggleUserMenuAsync()
    {
        ShowUserMenu = !ShowUserMenu;
        if (!ShowUserMenu)
        {
            ShowFriendSearchPanel = false;
            return Task.CompletedTask;
        }

        _ = RefreshFriendsAsync();
        _ = RefreshFriendRequestsAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hiding the panel discards results and their selection. Showing it runs a search at once with
    /// the current query.
    /// </summary>
    private async Task ToggleFriendSearchAsync()
    {
        ShowFriendSearchPanel = !ShowFriendSearchPanel;
        if (!ShowFriendSearchPanel)
        {
            FriendSearchResults.Clear();
            SelectedFriendSearchResult = null;
            return;
        }

        await SearchUsersAsync();
    }

    private async Task SearchUsersAsync()
    {
        if (_currentSession is null)
        {
            return;
        }

        try
        {
            // Results are sorted by username, ignoring case. The first result that is not already
            // a friend is preselected so Add is ready; the selection is null when every result is
            // a friend or there are none.
            var results = await _apiClient.SearchUsersAsync(FriendSearchQuery);
            FriendSearchResults.Clear();
            foreach (var item in results.OrderBy(item => item.Username, StringComparer.OrdinalIgnoreCase))
            {
                FriendSearchResults.Add(item);
            }

            SelectedFriendSearchResult = FriendSearchResults.FirstOrDefault(item => !item.IsAlreadyFriend);
            AddSelectedFriendCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            FriendSearchResults.Clear();
            SelectedFriendSearchResult = null;
            RaiseNotification("Friend Search Failed", ex.Message);
            StatusMessage = $"Friend search failed: {ex.Message}";
        }
    }

    private async Task AddSelectedFriendAsync()
    {
        if (_currentSession is null || SelectedFriendSearchResult is null)
        {
            return;
        }

        try
        {
            // After sending, both requests and search are fetched again so the new outgoing
            // request and any changed IsAlreadyFriend flags appear.
            await _apiClient.SendFriendRequestAsync(SelectedFriendSearchResult.DiscordUserId);
            RaiseNotification("Request Sent", $"Friend request sent to {SelectedFriendSearchResult.Username}.");
            await RefreshFriendRequestsAsync();
            await SearchUsersAsync();
        }
        catch (Exception ex)
        {
            RaiseNotification("Friend Add Failed", ex.Message);
            StatusMessage = $"Add friend failed: {ex.Message}";
        }
    }

    private async Task CycleOnlineStatusAsync()
    {
        if (_currentSession is null)
        {
            return;
        }

        // Cycles Online to Invisible, Invisible to DoNotDisturb, and DoNotDisturb or any other
        // value to Online.
        var nextStatus = _currentSession.Status switch
        {
            UserOnlineStatus.Online => UserOnlineStatus.Invisible,
            UserOnlineStatus.Invisible => UserOnlineStatus.DoNotDisturb,
            _ => UserOnlineStatus.Online
        };

        // The server's reply is used rather than nextStatus. A null reply leaves the status
        // unchanged and raises no notification.
        var session = await _apiClient.UpdateOnlineStatusAsync(nextStatus);
        if (session is null)
        {
            return;
        }

        _currentSession.Status = session.Status;
        OnlineStatusText = GetStatusDisplayText(_currentSession.Status);
        RaiseNotification("Status Updated", $"You are now {OnlineStatusText}.");
        await RefreshFriendsAsync();
    }

    private async Task AcceptFriendRequestAsync()
    {
        if (SelectedIncomingFriendRequest is null)
        {
            return;
        }

        await RespondToIncomingRequestAsync(SelectedIncomingFriendRequest, accept: true);
    }

    private async Task IgnoreFriendRequestAsync()
    {
        if (SelectedIncomingFriendRequest is null)
        {
            return;
        }

        await RespondToIncomingRequestAsync(SelectedIncomingFriendRequest, accept: false);
    }

    private Task OpenAdminDashboardAsync()
    {
        // Opens the admin login page through the shell. Trimming a trailing slash from the base
        // address keeps the path from gaining a doubled slash.
        Process.Start(new ProcessStartInfo
        {
            FileName = $"{_apiClient.BaseAddress.TrimEnd('/')}/admin/login",
            UseShellExecute = true
        });

        return Task.CompletedTask;
    }

    private async Task RefreshAppsAsync()
    {
        try
        {
            _isBusy = true;
            StatusMessage = "Refreshing apps...";
            RefreshCommandStates();
            // Passing preserveSelectedApp keeps the current app selected by id if the new list
            // still contains it.
            await LoadAppsAsync(preserveSelectedApp: true);
            await RefreshSelectedAppStateAsync();
            // The Discord refresh is not awaited, so a slow settings fetch does not hold the busy
            // state.
            _ = RefreshDiscordStateAsync(SelectedApp);
            await RefreshFriendsAsync();
            await RefreshFriendRequestsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Refresh failed: {ex.Message}";
        }
        finally
        {
            _isBusy = false;
            RefreshCommandStates();
        }
    }

    /// <summary>
    /// Returns only invites not returned before, oldest first. HashSet.Add returns false for an id
    /// already present, so the filter both drops seen invites and records new ones; ToList forces
    /// that to happen once per call. For example, a poll returning A and B yields both, and a later
    /// poll returning A, B and C yields only C. Invites with a blank id are dropped. With no
    /// session the seen set is cleared and nothing is returned.
    /// </summary>
    public async Task<IReadOnlyList<PendingGameInvite>> GetNewPendingInvitesAsync()
    {
        if (_currentSession is null)
        {
            _seenInviteIds.Clear();
            return [];
        }

        var invites = await _apiClient.GetPendingInvitesAsync();
        return invites
            .Where(invite => !string.IsNullOrWhiteSpace(invite.InviteId))
            .Where(invite => _seenInviteIds.Add(invite.InviteId))
            .OrderBy(invite => invite.CreatedUtc)
            .ToList();
    }

    public async Task RespondToInviteAsync(PendingGameInvite invite, bool accept)
    {
        if (string.IsNullOrWhiteSpace(invite.InviteId))
        {
            return;
        }

        await _apiClient.RespondToInviteAsync(invite.InviteId, accept);
        // The id is forgotten after answering, so if the server still lists the invite, a later
        // poll reports it again.
        _seenInviteIds.Remove(invite.InviteId);

        if (!accept)
        {
            RaiseNotification("Invite Ignored", $"Ignored invite from {invite.FromUsername}.");
            return;
        }

        // Looks in the loaded list first and falls back to fetching the server list. Both match
        // the app id ignoring case.
        var app = Apps.FirstOrDefault(item => string.Equals(item.Id, invite.AppId, StringComparison.OrdinalIgnoreCase))
                  ?? (await _apiClient.GetAppsAsync()).FirstOrDefault(item => string.Equals(item.Id, invite.AppId, StringComparison.OrdinalIgnoreCase));

        if (app is null)
        {
            RaiseNotification("Invite Accepted", $"Accepted invite from {invite.FromUsername}, but app {invite.AppId} was not found.");
            return;
        }

        // The app must already be installed. Otherwise LaunchAppAsync reports the missing
        // executable instead of starting anything.
        await LaunchAppAsync(app, invite.InviteArguments);
    }

    /// <summary>
    /// Sets the button text from the marker file. With no marker the button reads Download. A
    /// marker whose trimmed text equals the manifest version, ignoring case, gives Reinstall; for
    /// example "1.0" followed by a newline against "1.0" matches. Any other marker text gives
    /// Update.
    /// </summary>
    private async Task RefreshSelectedAppStateAsync()
    {
        if (SelectedApp is null)
        {
            DownloadButtonText = "Download";
            StatusMessage = _currentSession is null
                ? "Select a public app to download, or sign in to access more."
                : "Select an app to download.";
            RefreshCommandStates();
            return;
        }

        var versionPath = GetInstalledVersionPath(SelectedApp.Id);

        if (!File.Exists(versionPath))
        {
            DownloadButtonText = "Download";
            StatusMessage = $"Ready to download to {GetAppDirectory(SelectedApp.Id)}";
            RefreshCommandStates();
            return;
        }

        var existingVersion = await File.ReadAllTextAsync(versionPath);
        DownloadButtonText = string.Equals(existingVersion.Trim(), SelectedApp.Version, StringComparison.OrdinalIgnoreCase)
            ? "Reinstall"
            : "Update";

        var launchExecutablePath = GetLaunchExecutablePath(SelectedApp);
        // Flags a missing launch target even when the marker exists, for example after the
        // executable was deleted by hand.
        StatusMessage = File.Exists(launchExecutablePath)
            ? $"Installed version: {existingVersion.Trim()}"
            : $"Installed version: {existingVersion.Trim()} (launch target missing)";
        RefreshCommandStates();
    }

    private async Task RefreshDiscordStateAsync(AppManifest? app)
    {
        // Signed-out users get no per-app Discord settings, and no disconnect is attempted on this
        // path.
        if (_currentSession is null)
        {
            _selectedDiscordSettings = null;
            DiscordStatusText = "Sign in with Discord to unlock restricted apps and Discord features.";
            return;
        }

        if (app is null)
        {
            _selectedDiscordSettings = null;
            DiscordStatusText = "Discord Rich Presence unavailable.";
            await _discordRichPresenceService.DisconnectAsync();
            return;
        }

        try
        {
            var settings = await _apiClient.GetDiscordSettingsAsync(app.Id);
            // Guards against stale replies. If the user picks app A and then B before A's settings
            // arrive, A's late result is discarded by comparing ids.
            if (SelectedApp?.Id != app.Id)
            {
                return;
            }

            _selectedDiscordSettings = settings;
            if (!settings.Enabled)
            {
                DiscordStatusText = "Discord Rich Presence not enabled for this project.";
                await _discordRichPresenceService.DisconnectAsync();
                return;
            }

            DiscordStatusText = "Discord Rich Presence enabled.";
            // Presence is updated in the background with a timeout, so a slow or absent Discord
            // client cannot stall browsing.
            QueueDiscordPresenceUpdate(() => _discordRichPresenceService.UpdateBrowsingPresenceAsync(app, settings));
            return;
        }
        catch
        {
            // The same staleness check applies on failure, so an error for an app no longer
            // selected does not overwrite the current app's status text.
            if (SelectedApp?.Id != app.Id)
            {
                return;
            }

            _selectedDiscordSettings = null;
            DiscordStatusText = "Discord Rich Presence unavailable.";
        }
    }

    private async Task ApplySessionAsync(AuthSession session)
    {
        // The bearer token must be set first because GetCurrentUserAsync authenticates with it. A
        // null user or blank Discord id throws, which callers treat as a failed login.
        _apiClient.SetBearerToken(session.Token);
        var currentUser = await _apiClient.GetCurrentUserAsync();
        if (currentUser is null || string.IsNullOrWhiteSpace(currentUser.DiscordUserId))
        {
            throw new InvalidOperationException("Saved login is no longer valid.");
        }

        // A fresh session is built from the server's profile. The username falls back to the saved
        // one when the server's is blank.
        _currentSession = new AuthSession
        {
            Token = session.Token,
            DiscordUserId = currentUser.DiscordUserId,
            Username = string.IsNullOrWhiteSpace(currentUser.Username) ? session.Username : currentUser.Username,
            AvatarUrl = currentUser.AvatarUrl,
            IsAdmin = currentUser.IsAdmin,
            Status = currentUser.Status
        };
        UserDisplayText = _currentSession.Username;
        AvatarUrl = _currentSession.AvatarUrl;
        OnlineStatusText = GetStatusDisplayText(_currentSession.Status);
        AuthButtonText = "Log In";
        ShowLoginButton = false;
        ShowUserProfile = true;
        ShowUserMenu = false;
        ShowFriendSearchPanel = false;
        // The invite history is reset for each session, so every pending invite of the new user is
        // reported on the next poll.
        _seenInviteIds.Clear();
        StatusMessage = "Loading apps...";
        OnPropertyChanged(nameof(IsAdmin));
        await RefreshFriendsAsync();
        await RefreshFriendRequestsAsync();
        RefreshCommandStates();
    }

    /// <summary>
    /// Replaces the contents of Apps with the server list and then reselects an app. Assigning
    /// SelectedApp runs the setter's side effects for the new selection. With preserveSelectedApp
    /// the previous id is reused if it is still present, otherwise the first app is chosen, or null
    /// for an empty list.
    /// </summary>
    private async Task LoadAppsAsync(bool preserveSelectedApp = false)
    {
        // The id is captured before the list is cleared and the fetch is awaited, since the
        // preserved selection is looked up by id in the new list.
        var selectedAppId = preserveSelectedApp ? SelectedApp?.Id : null;

        var apps = await _apiClient.GetAppsAsync();
        Apps.Clear();

        foreach (var app in apps)
        {
            Apps.Add(app);
        }

        SelectedApp = string.IsNullOrWhiteSpace(selectedAppId)
            ? Apps.FirstOrDefault()
            : Apps.FirstOrDefault(app => string.Equals(app.Id, selectedAppId, StringComparison.OrdinalIgnoreCase))
              ?? Apps.FirstOrDefault();
        // Four summaries, chosen by whether the list is empty and whether a session exists.
        StatusMessage = Apps.Count == 0
            ? _currentSession is null
                ? "No public apps are available right now. Sign in to access whitelisted apps."
                : "No apps are currently available for your account."
            : _currentSession is null
                ? "Public apps are ready. Sign in with Discord to unlock restricted apps."
                : "Signed in. Restricted apps will appear when your account is allowed.";
    }

    /// <summary>
    /// Resets every user-facing field and collection to signed-out defaults and removes the bearer
    /// token. Apps is cleared here, so callers reload the public list afterwards.
    /// </summary>
    private void ApplySignedOutState(string status)
    {
        _currentSession = null;
        UserDisplayText = "Not signed in";
        AuthButtonText = "Log In";
        AvatarUrl = string.Empty;
        OnlineStatusText = "Online";
        ShowLoginButton = true;
        ShowUserProfile = false;
        ShowUserMenu = false;
        ShowFriendSearchPanel = false;
        StatusMessage = status;
        Apps.Clear();
        SelectedApp = null;
        DownloadProgress = 0;
        DiscordStatusText = "Public apps are available without Discord login.";
        // Setting these through their properties also re-queries the Search, Add, Accept and
        // Ignore commands.
        FriendSearchQuery = string.Empty;
        FriendSearchResults.Clear();
        Friends.Clear();
        IncomingFriendRequests.Clear();
        OutgoingFriendRequests.Clear();
        SelectedFriendSearchResult = null;
        SelectedIncomingFriendRequest = null;
        _seenInviteIds.Clear();
        _apiClient.SetBearerToken(null);
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(IncomingFriendRequestCount));
    }

    /// <summary>
    /// Re-queries every command's predicate. It must be called after any change to _isBusy,
    /// _currentSession or SelectedApp, because predicates are not re-evaluated on their own.
    /// </summary>
    private void RefreshCommandStates()
    {
        DownloadCommand.RaiseCanExecuteChanged();
        LaunchCommand.RaiseCanExecuteChanged();
        LoginCommand.RaiseCanExecuteChanged();
        LogoutCommand.RaiseCanExecuteChanged();
        OpenAdminDashboardCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        ToggleUserMenuCommand.RaiseCanExecuteChanged();
        ToggleFriendSearchCommand.RaiseCanExecuteChanged();
        SearchUsersCommand.RaiseCanExecuteChanged();
        AddSelectedFriendCommand.RaiseCanExecuteChanged();
        CycleOnlineStatusCommand.RaiseCanExecuteChanged();
        AcceptFriendRequestCommand.RaiseCanExecuteChanged();
        IgnoreFriendRequestCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Friends are sorted by username ignoring case. A failed fetch empties the list rather than
    /// keeping stale entries.
    /// </summary>
    private async Task RefreshFriendsAsync()
    {
        if (_currentSession is null)
        {
            Friends.Clear();
            return;
        }

        try
        {
            var friends = await _apiClient.GetFriendsAsync();
            Friends.Clear();
            foreach (var friend in friends.OrderBy(item => item.Username, StringComparer.OrdinalIgnoreCase))
            {
                Friends.Add(friend);
            }
        }
        catch
        {
            Friends.Clear();
        }
    }

    /// <summary>
    /// Incoming and outgoing requests are shown newest first, and the newest incoming request is
    /// preselected so Accept and Ignore are ready. On failure, or with no session, both lists and
    /// the selection are emptied.
    /// </summary>
    private async Task RefreshFriendRequestsAsync()
    {
        if (_currentSession is null)
        {
            IncomingFriendRequests.Clear();
            OutgoingFriendRequests.Clear();
            SelectedIncomingFriendRequest = null;
            OnPropertyChanged(nameof(IncomingFriendRequestCount));
            return;
        }

        try
        {
            var requests = await _apiClient.GetFriendRequestsAsync();
            IncomingFriendRequests.Clear();
            foreach (var item in requests.Incoming.OrderByDescending(item => item.CreatedUtc))
            {
                IncomingFriendRequests.Add(item);
            }

            OutgoingFriendRequests.Clear();
            foreach (var item in requests.Outgoing.OrderByDescending(item => item.CreatedUtc))
            {
                OutgoingFriendRequests.Add(item);
            }

            SelectedIncomingFriendRequest = IncomingFriendRequests.FirstOrDefault();
            OnPropertyChanged(nameof(IncomingFriendRequestCount));
        }
        catch
        {
            IncomingFriendRequests.Clear();
            OutgoingFriendRequests.Clear();
            SelectedIncomingFriendRequest = null;
            OnPropertyChanged(nameof(IncomingFriendRequestCount));
        }
    }

    private async Task RespondToIncomingRequestAsync(FriendRequestItem request, bool accept)
    {
        try
        {
            await _apiClient.RespondToFriendRequestAsync(request.RequestId, accept);
            RaiseNotification(
                accept ? "Friend Request Accepted" : "Friend Request Ignored",
                accept
                    ? $"You are now friends with {request.Username}."
                    : $"Ignored request from {request.Username}.");
            // Both lists are fetched again, since accepting a request adds a friend and removes
            // the request.
            await RefreshFriendsAsync();
            await RefreshFriendRequestsAsync();
        }
        catch (Exception ex)
        {
            RaiseNotification("Friend Request Failed", ex.Message);
            StatusMessage = $"Friend request update failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Maps each status to its display label; any value other than Invisible or DoNotDisturb shows
    /// as Online.
    /// </summary>
    private static string GetStatusDisplayText(UserOnlineStatus status) => status switch
    {
        UserOnlineStatus.Invisible => "Invisible",
        UserOnlineStatus.DoNotDisturb => "Do not Disturb",
        _ => "Online"
    };

    private void RaiseNotification(string title, string message)
    {
        NotificationRaised?.Invoke(new LauncherNotification
        {
            Title = title,
            Message = message
        });
    }

    /// <summary>
    /// Starts the app's executable through the shell, with its own folder as the working directory
    /// so relative paths inside the app resolve there. Arguments are trimmed, and null becomes
    /// empty. The status and notification say whether invite arguments were passed.
    /// </summary>
    private async Task LaunchAppAsync(AppManifest app, string? launchArguments)
    {
        var executablePath = GetLaunchExecutablePath(app);
        if (!File.Exists(executablePath))
        {
            StatusMessage = $"Launch failed: {app.Name} executable was not found in the install folder.";
            RaiseNotification("Launch Failed", $"{app.Name} is not installed or missing launch files.");
            RefreshCommandStates();
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = launchArguments?.Trim() ?? string.Empty,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? GetAppDirectory(app.Id),
            UseShellExecute = true
        });

        StatusMessage = string.IsNullOrWhiteSpace(launchArguments) ? $"Launched {app.Name}." : $"Launched {app.Name} with invite arguments.";
        RaiseNotification("Launching", string.IsNullOrWhiteSpace(launchArguments) ? $"{app.Name} started." : $"{app.Name} started from invite.");
        await Task.CompletedTask;
    }

    /// <summary>
    /// For example, DownloadLocation "C:\Games" and id "alpha" give "C:\Games\alpha".
    /// </summary>
    private string GetAppDirectory(string appId)
    {
        return Path.Combine(_settings.DownloadLocation, appId);
    }

    private string GetInstalledVersionPath(string appId)
    {
        return Path.Combine(GetAppDirectory(appId), InstalledVersionFileName);
    }

    /// <summary>
    /// Manifest paths use forward slashes, so "bin/game.exe" becomes a platform path under the app
    /// folder. An empty LaunchExecutable returns an empty path.
    /// </summary>
    private string GetLaunchExecutablePath(AppManifest app)
    {
        if (string.IsNullOrWhiteSpace(app.LaunchExecutable))
        {
            return string.Empty;
        }

        return Path.Combine(GetAppDirectory(app.Id), app.LaunchExecutable.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Deletes files left from a previous install while keeping the package zip, the version marker
    /// and anything matched by the app's exclusions. Empty directories are then removed deepest
    /// first. Sorting by path length puts "a\b\c" before "a\b", so a parent that becomes empty once
    /// its child is removed is also deleted.
    /// </summary>
    private static void ClearInstallDirectory(string appDirectory, string packagePath, string versionPath, IEnumerable<string> exclusions)
    {
        if (!Directory.Exists(appDirectory))
        {
            return;
        }

        foreach (var filePath in Directory.GetFiles(appDirectory, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(filePath, packagePath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(filePath, versionPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The relative path uses forward slashes so it matches the format of the exclusion
            // patterns.
            var relativePath = Path.GetRelativePath(appDirectory, filePath).Replace(Path.DirectorySeparatorChar, '/');
            if (IsExcludedPath(exclusions, relativePath))
            {
                continue;
            }

            File.Delete(filePath);
        }

        foreach (var directoryPath in Directory.GetDirectories(appDirectory, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath, recursive: false);
            }
        }
    }

    /// <summary>
    /// Builds the slideshow list from the app's image paths. Blank entries are dropped, the rest
    /// are made absolute and duplicates are removed ignoring case. When none remain, the single
    /// Image field is used. The timer is stopped first and restarted only for two or more images.
    /// </summary>
    private void UpdateSelectedImages(AppManifest? app)
    {
        _slideshowTimer.Stop();
        _selectedImageIndex = 0;

        if (app is null)
        {
            _selectedImageUrls = [];
            SelectedImageUrl = string.Empty;
            return;
        }

        var images = (app.Images ?? [])
            .Where(image => !string.IsNullOrWhiteSpace(image))
            .Select(image => _apiClient.BuildAbsoluteUrl(image))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (images.Count == 0 && !string.IsNullOrWhiteSpace(app.Image))
        {
            images.Add(_apiClient.BuildAbsoluteUrl(app.Image));
        }

        _selectedImageUrls = images;
        SelectedImageUrl = _selectedImageUrls.FirstOrDefault() ?? string.Empty;
        if (_selectedImageUrls.Count > 1)
        {
            _slideshowTimer.Start();
        }
    }

    private void AdvanceSlideshow()
    {
        if (_selectedImageUrls.Count <= 1)
        {
            return;
        }

        // Wraps around. With three images the index goes 0, 1, 2, 0.
        _selectedImageIndex = (_selectedImageIndex + 1) % _selectedImageUrls.Count;
        SelectedImageUrl = _selectedImageUrls[_selectedImageIndex];
    }

    /// <summary>
    /// Runs the presence update on the thread pool and stops waiting after three seconds. WaitAsync
    /// throws a TimeoutException then, and that or any other error is swallowed, so presence
    /// problems cannot delay or fail the caller. The underlying update may keep running after the
    /// timeout.
    /// </summary>
    private void QueueDiscordPresenceUpdate(Func<Task> updateAction)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await updateAction().WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Patches an existing install file by file. It hashes every local file, downloads those
    /// missing or with a different hash, deletes local files the manifest no longer lists, and
    /// skips excluded paths both ways. It returns true once the marker has been updated, and false
    /// only when no usable manifest exists. Other failures throw.
    /// </summary>
    private async Task<bool> TryApplyDeltaUpdateAsync(AppManifest app, string installedVersion, string appDirectory, string versionPath)
    {
        var packageManifest = await _apiClient.GetPackageManifestAsync(app.Id);
        if (packageManifest is null || packageManifest.Files.Count == 0)
        {
            return false;
        }

        StatusMessage = $"Scanning installed files for {app.Name}...";
        var localFileHashes = await BuildLocalFileHashesAsync(appDirectory);
        // Lookup of server paths ignoring case. Two manifest paths that differ only in case make
        // ToDictionary throw, which aborts the download through the caller's catch.
        var serverFilesByPath = packageManifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);

        // A file is fetched when it has no local hash or the hashes differ. The comparison ignores
        // case because Convert.ToHexString produces uppercase hex. Excluded paths are never
        // fetched, even if missing.
        var filesToDownload = packageManifest.Files
            .Where(file => !localFileHashes.TryGetValue(file.Path, out var currentHash) ||
                           !string.Equals(currentHash, file.Hash, StringComparison.OrdinalIgnoreCase))
            .Where(file => !IsExcludedPath(app.Exclusions, file.Path))
            .ToList();

        // Local files unknown to the manifest are removed unless excluded. The marker, zip and
        // .download files never reach this list because hashing skips them.
        var filesToDelete = localFileHashes.Keys
            .Where(path => !serverFilesByPath.ContainsKey(path))
            .Where(path => !IsExcludedPath(app.Exclusions, path))
            .ToList();

        // Progress is measured in bytes across all files. For example, files of 300 and 700 bytes
        // show 30 percent after the first completes.
        var totalBytes = filesToDownload.Sum(file => file.Size);
        long transferredBytes = 0;

        // Nothing differs, so only the marker is updated to the new version.
        if (filesToDownload.Count == 0 && filesToDelete.Count == 0)
        {
            await File.WriteAllTextAsync(versionPath, app.Version);
            StatusMessage = $"{app.Name} is already synced to version {app.Version}.";
            DownloadProgress = 100;
            return true;
        }

        DownloadProgress = 0;

        foreach (var file in filesToDownload)
        {
            StatusMessage = $"Updating {app.Name}: {file.Path}";
            var destinationPath = Path.Combine(appDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            // Each file downloads to a ".download" sibling and is then moved over the destination,
            // so an interrupted transfer never leaves a partial file at the real path. A leftover
            // temp file from an earlier attempt is removed first.
            var tempPath = destinationPath + ".download";
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            await _apiClient.DownloadPackageFileAsync(app.Id, file.Path, tempPath, bytesRead =>
            {
                transferredBytes += bytesRead;
                // Guards against dividing by zero when every changed file has zero size.
                if (totalBytes > 0)
                {
                    DownloadProgress = (transferredBytes * 100.0) / totalBytes;
                }
            });

            File.Move(tempPath, destinationPath, overwrite: true);
        }

        foreach (var relativePath in filesToDelete)
        {
            var absolutePath = Path.Combine(appDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(absolutePath))
            {
                File.Delete(absolutePath);
                // Removes parent folders that became empty, stopping at the app root.
                DeleteEmptyParentDirectories(appDirectory, Path.GetDirectoryName(absolutePath));
            }
        }

        // The marker is written only after every download and deletion has succeeded.
        await File.WriteAllTextAsync(versionPath, app.Version);
        DownloadProgress = 100;
        StatusMessage = $"{app.Name} updated from {installedVersion} to {app.Version} with {filesToDownload.Count} changed files.";
        return true;
    }

    /// <summary>
    /// Returns the trimmed marker text, or null when the app has no marker.
    /// </summary>
    private async Task<string?> ReadInstalledVersionAsync(string appId)
    {
        var versionPath = GetInstalledVersionPath(appId);
        if (!File.Exists(versionPath))
        {
            return null;
        }

        return (await File.ReadAllTextAsync(versionPath)).Trim();
    }

    /// <summary>
    /// Keys are forward-slash relative paths matched ignoring case, the same form as manifest
    /// paths. Files named like the marker in any subfolder, and every .zip or .download file, are
    /// skipped. A missing folder gives an empty map, so every manifest file is downloaded.
    /// </summary>
    private static async Task<Dictionary<string, string>> BuildLocalFileHashesAsync(string appDirectory)
    {
        var fileHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(appDirectory))
        {
            return fileHashes;
        }

        foreach (var filePath in Directory.GetFiles(appDirectory, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetFileName(filePath), InstalledVersionFileName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetExtension(filePath), ".zip", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetExtension(filePath), ".download", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var relativePath = Path.GetRelativePath(appDirectory, filePath).Replace(Path.DirectorySeparatorChar, '/');
            fileHashes[relativePath] = await ComputeHashAsync(filePath);
        }

        return fileHashes;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns the digest as uppercase hex.
    /// </summary>
    private static async Task<string> ComputeHashAsync(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Climbs upward deleting empty folders. It stops at the app root, at a folder that does not
    /// exist, or at the first folder that still has entries.
    /// </summary>
    private static void DeleteEmptyParentDirectories(string appRoot, string? directoryPath)
    {
        while (!string.IsNullOrWhiteSpace(directoryPath) &&
               !string.Equals(directoryPath, appRoot, StringComparison.OrdinalIgnoreCase) &&
               Directory.Exists(directoryPath) &&
               !Directory.EnumerateFileSystemEntries(directoryPath).Any())
        {
            Directory.Delete(directoryPath);
            directoryPath = Path.GetDirectoryName(directoryPath);
        }
    }

    private static bool IsExcludedPath(IEnumerable<string> exclusions, string relativePath)
    {
        var normalizedRelativePath = NormalizeRelativePath(relativePath);
        foreach (var exclusion in exclusions ?? Array.Empty<string>())
        {
            var normalizedExclusion = NormalizeRelativePath(exclusion).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(normalizedExclusion))
            {
                continue;
            }

            if (normalizedExclusion.Contains('*') || normalizedExclusion.Contains('?'))
            {
                // Regex.Escape turns * into \* and ? into \?, so those escaped forms are swapped
                // back for their regex equivalents.
                var pattern = "^" + Regex.Escape(normalizedExclusion)
                    .Replace("\\*", ".*")
                    .Replace("\\?", ".") + "$";

                if (Regex.IsMatch(normalizedRelativePath, pattern, RegexOptions.IgnoreCase))
                {
                    return true;
                }

                continue;
            }

            if (string.Equals(normalizedRelativePath, normalizedExclusion, StringComparison.OrdinalIgnoreCase) ||
                normalizedRelativePath.StartsWith($"{normalizedExclusion}/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string NormalizeRelativePath(string path)
    {
        // Converts backslashes to slashes, trims whitespace and strips leading slashes, so "
        // \cfg\a.ini" becomes "cfg/a.ini".
        return path.Replace('\\', '/').Trim().TrimStart('/');
    }

    /// <summary>
    /// Lists at most twelve release notes, newest first, one per line, as "v1.3: Fixes". The date
    /// is added in parentheses only when PublishedUtc is not the default value. A null app or empty
    /// history gives a placeholder line.
    /// </summary>
    private static string BuildReleaseHistory(AppManifest? app)
    {
        if (app?.ReleaseNotesHistory is not { Count: > 0 })
        {
            return "No release notes published yet.";
        }

        var entries = app.ReleaseNotesHistory
            .OrderByDescending(note => note.PublishedUtc)
            .Take(12)
            .Select(note =>
            {
                var published = note.PublishedUtc == default ? string.Empty : $" ({note.PublishedUtc:yyyy-MM-dd})";
                return $"v{note.Version}{published}: {note.Notes}";
            });

        return string.Join(Environment.NewLine, entries);
    }
}
