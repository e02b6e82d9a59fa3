/*
 * Declares the main window's controls and state, lays out the title, status, tab set and
 * toggleable activity log, and runs the browser-management tab. The constructor chooses storage
 * locations, builds every tab in order, themes them, sets up the tray, and defers rule and
 * preference loading to the Shown event. The browser-management code finds profiles, fills the
 * homepage box from live settings, a saved known-good address or journal backups, and applies the
 * chosen address through BrowserManagement with journal backups. Search-engine setup only shows
 * instructions and copyable values.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SystemCleaner;
public sealed partial class MainForm:Form{
    readonly ComboBox managedProfile=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=380};
    readonly TextBox homepageAddress=new(){Width=480,PlaceholderText="https://your-previous-homepage.example/"};
    readonly ComboBox searchEngine=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=180};
    readonly Label browserProfileStatus=Note("Load profiles to get started. Only this Windows user's standard profile locations are inspected.");
    readonly HomepageBookmarks homepageBookmarks;
    public const string ProductTitle="renlaFen System Cleaner";
    /// <summary>
    /// rulesAvailable stays false until a rules load or a domain addition succeeds, and scanning
    /// checks it.
    /// </summary>
    Rules rules=new();bool rulesAvailable;
    /// <summary>
    /// The journal records backups for repairs, policy additions and homepage writes. Undo changes
    /// and Reverse domain protection read from it.
    /// </summary>
    readonly Journal journal=new(Path.Combine(Rules.DataDirectory,"Backups"));
    /// <summary>
    /// Bound to the scan grid. ScanAsync refills it in place rather than replacing it.
    /// </summary>
    readonly BindingList<Finding> findings=new();
    readonly DataGridView grid=new();
    Button? repairSelectedButton;Button? reviewFindingButton;
    readonly TextBox log=new(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill};
    readonly Label status=new(){AutoSize=true,Text="Welcome. Scan for unwanted sites, manage your apps, or adjust Windows features.",ForeColor=Color.FromArgb(42,99,111),Padding=new(0,8,0,14)};
    readonly ListBox domainList=new(){Dock=DockStyle.Fill};
    readonly ListBox backupList=new(){Dock=DockStyle.Fill,DisplayMember="Target",HorizontalScrollbar=true};
    /// <summary>
    /// Every button created by ActionButton, toggled together by WorkAsync.
    /// </summary>
    readonly List<Button> actions=new();
    /// <summary>
    /// Interval is in milliseconds: 300000 ms is 5 minutes, which matches the monitoring text shown
    /// in the UI.
    /// </summary>
    readonly System.Windows.Forms.Timer monitor=new(){Interval=300000};
    bool busy;ScanReport? report;readonly TabControl tabs=new(){Dock=DockStyle.Fill};
    /// <summary>
    /// featuresVerified is true only while windowsFeatures came from a successful load or change.
    /// </summary>
    List<InstalledProgram> installedPrograms=new();List<WindowsFeature> windowsFeatures=new();bool featuresVerified;
    readonly DataGridView programsGrid=new();readonly DataGridView featuresGrid=new();
    readonly TextBox programSearch=new(){Width=260,PlaceholderText="Search name or publisher",Margin=new(5,14,5,5)};
    readonly TextBox featureSearch=new(){Width=260,PlaceholderText="Search Windows features",Margin=new(5,14,5,5)};
    readonly Label programCount=Note("Load your programs to get started. Nothing is removed until you choose Uninstall.");
    readonly Label featureCount=Note("Load Windows features to see what is on or off. Administrator approval may be requested.");
    readonly TextBox programDetails=DetailsBox();readonly TextBox featureDetails=DetailsBox();
    Button? uninstallButton;Button? enableFeatureButton;Button? disableFeatureButton;
    readonly ThreatFeedStore feedStore;ThreatFeedSettings feedSettings=new();
    readonly CheckBox feedEnabled=new(){Text="Use the cached URLhaus list when scanning",AutoSize=true,Margin=new(6,12,6,8)};
    readonly CheckBox rememberFeedKey=new(){Text="Remember key with this app (portable, stored in plain text)",AutoSize=true,Margin=new(6,8,6,8)};readonly TextBox feedKey=new(){Width=330,UseSystemPasswordChar=true,PlaceholderText="Your abuse.ch Auth-Key"};
    readonly Label feedStatus=new(){AutoSize=true,MaximumSize=new(900,0),Padding=new(6,14,6,10)};
    /// <summary>
    /// The 500 ms timer debounces saving of the remembered key while it is typed.
    /// </summary>
    bool loadingFeedSettings;bool feedKeySettingsDirty;readonly System.Windows.Forms.Timer feedKeySaveTimer=new(){Interval=500};readonly Label feedKeySaveStatus=new(){AutoSize=true,MaximumSize=new(900,0),Padding=new(6,0,6,6),Text="Key stays in memory unless Remember key is selected."};
    readonly CheckBox backgroundMonitor=new(){Text="Background monitor (every 5 minutes; close/minimize to tray)",AutoSize=true,Margin=new(12,16,6,6)};
    readonly NotifyIcon trayIcon=new();
    readonly Icon applicationWindowIcon=AppBranding.LoadIcon(48);
    readonly Icon applicationTrayIcon=AppBranding.LoadIcon(SystemInformation.SmallIconSize.Width);
    readonly ContextMenuStrip trayMenu=new();
    readonly ToolStripMenuItem trayMonitoring=new("Background monitoring");
    readonly ToolStripMenuItem trayScan=new("Scan now");readonly ToolStripMenuItem trayExit=new("Exit");readonly ToolStripMenuItem trayStatus=new("Monitoring paused"){Enabled=false};
    readonly MonitorPreferencesStore monitorPreferences;
    /// <summary>
    /// exitRequested marks a pending tray exit, and many handlers check it before starting new
    /// work.
    /// </summary>
    bool loadingMonitorPreferences;bool exitRequested;bool trayTipShown;bool restoringFromTray;
    /// <summary>
    /// The fingerprint and error fields remember the last background outcome so repeated identical
    /// results do not produce repeated balloons.
    /// </summary>
    FormWindowState restoreWindowState=FormWindowState.Normal;string? previousBackgroundFingerprint;
    string? previousBackgroundError;bool previousBackgroundHadIssues;
    readonly UserAgentStore userAgentStore;readonly ComboBox agentBrowser=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=150};readonly TextBox agentWebsite=new(){Width=330,PlaceholderText="example.com or https://example.com/page"};
    readonly CheckBox agentSubdomains=new(){Text="Include subdomains",AutoSize=true,Margin=new(8,6,4,4)};readonly ComboBox agentPreset=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=300};
    readonly TextBox agentValue=new(){Dock=DockStyle.Fill};readonly DataGridView agentsGrid=new();readonly Label agentStatus=Note("Save a website rule, then load the generated companion extension in the chosen browser/profile. Rules are not active until loaded there.");

    /// <summary>
    /// With a null argument, preferences and homepages go under Rules.DataDirectory, user agents
    /// under the program folder, and the feed uses ThreatFeedStore.Default(). With an argument, all
    /// four go under that directory.
    /// </summary>
    public MainForm(string? preferencesDirectory=null){
        monitorPreferences=new(preferencesDirectory??Rules.DataDirectory);
        homepageBookmarks=new(Path.Combine(preferencesDirectory??Rules.DataDirectory,"Homepages"));
        userAgentStore=new(preferencesDirectory==null?Path.Combine(AppContext.BaseDirectory,"UserAgents"):Path.Combine(preferencesDirectory,"UserAgents"));
        feedStore=preferencesDirectory==null?ThreatFeedStore.Default():new ThreatFeedStore(Path.Combine(preferencesDirectory,"URLhaus"));
        Text=ProductTitle;Icon=applicationWindowIcon;Size=new(1220,820);MinimumSize=new(1040,740);StartPosition=FormStartPosition.CenterScreen;
        Font=new("Segoe UI",10);BackColor=Color.FromArgb(245,247,250);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(24),RowCount=5,ColumnCount=1};
        layout.ColumnStyles.Add(new(SizeType.Percent,100));
        // Limits the status label to the layout's inner width so long messages wrap, with a
        // minimum of 300 pixels.
        layout.SizeChanged+=(_,_)=>status.MaximumSize=new(Math.Max(300,layout.ClientSize.Width-layout.Padding.Horizontal-12),0);
        layout.RowStyles.Add(new(SizeType.AutoSize));layout.RowStyles.Add(new(SizeType.AutoSize));layout.RowStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.AutoSize));
        // The log row starts at zero height. The checkbox below switches it to 110 pixels and
        // shows the log.
        var logRow=new RowStyle(SizeType.Absolute,0);layout.RowStyles.Add(logRow);
        layout.Controls.Add(new Label{Text=ProductTitle,Font=new("Segoe UI",23,FontStyle.Bold),ForeColor=Color.FromArgb(25,43,65),AutoSize=true});
        layout.Controls.Add(status);layout.Controls.Add(tabs);
        var showLog=new CheckBox{Text="Show activity details",AutoSize=true,Margin=new(4,10,0,4)};
        showLog.CheckedChanged+=(_,_)=>{log.Visible=showLog.Checked;logRow.Height=showLog.Checked?110:0;};
        layout.Controls.Add(showLog);log.Visible=false;layout.Controls.Add(log);
        Controls.Add(layout);
        // Tabs appear in this call order. All of them must exist before ApplyTheme walks the tree.
        BuildScanTab();BuildProtectionTab();BuildProgramsTab();BuildFeaturesTab();BuildRulesTab();BuildThreatFeedsTab();BuildRecoveryTab();BuildBrowserManagementTab();BuildUserAgentTab();
        tabs.Padding=new(16,9);tabs.Multiline=true;
        ApplyTheme(this);InitializeTray();
        monitor.Tick+=OnMonitorTick;
        // Loading runs on first show so startup errors can be written into the already visible
        // log.
        Shown+=OnFirstShown;
    }
    /// <summary>
    /// Static so it can be used in field initializers, which run before the constructor body.
    /// </summary>
    static Label Note(string text)=>new(){Text=text,AutoSize=true,MaximumSize=new(1000,0),Padding=new(6,10,6,10)};

    void BuildBrowserManagementTab(){
        var page=Page("Browser management");
        page.Controls.Add(Note("Recover homepage and startup pages for Edge, Chrome, Firefox, Opera and Brave. Close the selected browser, including background processes. After a homepage change, this profile's cache will be cleared; cache deletion cannot be undone."));
        var load=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        load.Controls.Add(ActionButton("Load browser profiles",LoadBrowserProfilesAsync,true));load.Controls.Add(managedProfile);
        page.Controls.Add(load);

        var recover=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,ColumnCount=1,RowCount=6};
        recover.ColumnStyles.Add(new(SizeType.Percent,100));
        for(var row=0;row<5;row++)recover.RowStyles.Add(new(SizeType.AutoSize));
        recover.RowStyles.Add(new(SizeType.Percent,100));
        recover.Controls.Add(browserProfileStatus);

        var addressRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        addressRow.Controls.Add(new Label{Text="Homepage:",AutoSize=true,Margin=new(6,6,8,6)});addressRow.Controls.Add(homepageAddress);
        recover.Controls.Add(addressRow);
        var addressActions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        // Fills the address box only. Nothing is written to the browser until Apply.
        addressActions.Controls.Add(ActionButton("Use saved homepage",()=>{
            var saved=homepageBookmarks.Load(SelectedBrowserProfile())??throw new IOException(
                "No known-good homepage is saved. Enter your previous address or choose an address from an app backup.");
            homepageAddress.Text=saved.Url;
            return Task.CompletedTask;},false));
        addressActions.Controls.Add(ActionButton("Use homepage from backup",ChooseBackupHomepageAsync,false));
        // Validation runs before the prompt, so an invalid address throws to ActionButton instead
        // of being saved.
        addressActions.Controls.Add(ActionButton("Save as known-good",()=>{
            var profile=SelectedBrowserProfile();var url=BrowserManagement.ValidateHomepage(homepageAddress.Text);
            if(MessageBox.Show(this,$"Remember this address as the known-good homepage for {profile}?\n\n{url}\n\nThis replaces any previously saved address. It does not change the browser or clear cache.", "Save known-good homepage",MessageBoxButtons.OKCancel)==DialogResult.OK){
                homepageBookmarks.Save(profile,url);Write($"Known-good homepage saved for {profile}");
            }return Task.CompletedTask;},false));
        recover.Controls.Add(addressActions);
        var apply=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};
        apply.Controls.Add(ActionButton("Apply homepage & clear cache",ApplyManagedHomepageAsync,true));
        recover.Controls.Add(apply);
        var searchRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        searchRow.Controls.Add(new Label{Text="Default search:",AutoSize=true,Margin=new(6,15,8,6)});
        searchEngine.Items.AddRange(BrowserManagement.SearchEngines);searchEngine.SelectedIndex=0;
        searchRow.Controls.Add(searchEngine);
        searchRow.Controls.Add(ActionButton("Set up search engine...",SetupBrowserSearchAsync,false));
        recover.Controls.Add(searchRow);
        recover.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Text=
            "HOMEPAGE RECOVERY\r\n\r\n"+
            "No saved copy? Enter the address you used before the takeover. App backups may contain an earlier address, but it could already be unwanted. Use saved homepage or Use homepage from backup fills the address box; Apply makes the change. Save as known-good remembers your chosen address for future recovery.\r\n\r\n"+
            "The selected profile's homepage and startup URLs are replaced with your address. Settings backups are saved under Undo changes. Cache is cleared AFTER settings writes succeed. Cache deletion cannot be undone. Passwords, bookmarks, history, cookies and site storage are not selected for deletion. Cache clearing may make the next page loads slower.\r\n\r\n"+
            "Restart the browser and verify. Policies, extensions or browser sync can override the change; this does not remove the adware itself. Opera recovery sets its startup page. Custom, portable or linked profiles are not automatically discovered. Existing Scan this PC coverage remains unchanged.\r\n\r\n"+
            "SEARCH ENGINE SETUP\r\n\r\n"+
            "Choose Brave Search, DuckDuckGo or Startpage, then Set up search engine. Complete the change in your browser using the provided settings address, query template and official instructions. Browser confirmation is required; the app does not claim that opening setup changes the default. Opera may restrict which providers can be defaults."});
        page.Controls.Add(recover);
        managedProfile.SelectedIndexChanged+=(_,_)=>ShowManagedProfile();
    }
    /// <summary>
    /// Throws IOException when nothing is selected, and ActionButton shows that as a message.
    /// </summary>
    ManagedBrowserProfile SelectedBrowserProfile()=>managedProfile.SelectedItem as ManagedBrowserProfile??throw new IOException("Load profiles and select a browser profile first.");
    async Task LoadBrowserProfilesAsync(){
        var warnings=new List<string>();List<ManagedBrowserProfile>? found=null;
        await WorkAsync(()=>{
            // Discovery looks under the current user's local and roaming application data folders
            // and appends any problems to warnings.
            found=BrowserManagement.Discover(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),warnings);
            return$"{found.Count} browser profile(s) found; {warnings.Count} warning(s).\n"+string.Join("\n",warnings);});
        if(found==null)return;
        // The selection is set only after the list is filled. Selecting index 0 raises
        // SelectedIndexChanged, which reads that profile.
        managedProfile.Items.Clear();managedProfile.Items.AddRange(found.Cast<object>().ToArray());
        if(found.Count>0)managedProfile.SelectedIndex=0;else browserProfileStatus.Text="No supported profiles found in standard locations. Manage custom or portable profiles in the browser.";
    }
    /// <summary>
    /// Shows the profile's current homepage and whether a known-good address is saved. Read
    /// failures clear the box.
    /// </summary>
    void ShowManagedProfile(){
        if(managedProfile.SelectedItem is not ManagedBrowserProfile profile)return;
        try{
            homepageAddress.Text=BrowserManagement.ReadHomepage(profile);
            var saved=homepageBookmarks.Load(profile);
            browserProfileStatus.Text=profile.Directory+"\r\n"+(saved==null?"No known-good homepage saved yet.":"Known-good homepage saved "+saved.SavedAt.LocalDateTime.ToString("g"))+" Policies and extensions may override local preferences.";
        }catch(Exception e){homepageAddress.Clear();browserProfileStatus.Text="Could not read profile: "+e.Message;}
    }
    /// <summary>
    /// Collects earlier homepage values from journal backups of this profile's settings file and
    /// lets the user choose one.
    /// </summary>
    Task ChooseBackupHomepageAsync(){
        var profile=SelectedBrowserProfile();var addresses=new List<string>();
        // File entries for the same settings file match without regard to case. Entries without a
        // before-image are skipped.
        foreach(var entry in journal.Entries().Where(e=>e.Kind=="file"&&e.Target.Equals(profile.SettingsFile,StringComparison.OrdinalIgnoreCase)&&e.Before!=null)){
            try{
                var content=Convert.FromBase64String(entry.Before!);
                // Firefox backups are read as text through FirefoxHomepage. Other browsers'
                // backups are parsed as JSON, and the top-level "homepage" string is read.
                var value=profile.Firefox?BrowserManagement.FirefoxHomepage(System.Text.Encoding.UTF8.GetString(content)):System.Text.Json.Nodes.JsonNode.Parse(content)?["homepage"]?.GetValue<string>();
                if(value!=null)addresses.Add(BrowserManagement.ValidateHomepage(value));
            }catch(Exception ex) when(ex is ArgumentException or System.Text.Json.JsonException or InvalidOperationException or FormatException){}
        }
        // Duplicates are removed, so a homepage that appears in several backups is listed once.
        addresses=addresses.Distinct().ToList();
        if(addresses.Count==0)throw new IOException("No previous http/https homepage is available in app backups for this profile. Enter the address you used previously.");
        using var dialog=new Form{Text="Choose previous homepage — review before applying",Size=new(660,360),StartPosition=FormStartPosition.CenterParent,Font=Font};
        var list=new ListBox{Dock=DockStyle.Fill,HorizontalScrollbar=true};list.Items.AddRange(addresses.Cast<object>().ToArray());list.SelectedIndex=0;
        var ok=new Button{Text="Use selected address",Dock=DockStyle.Bottom,Height=45,DialogResult=DialogResult.OK};
        dialog.Controls.Add(list);dialog.Controls.Add(ok);dialog.AcceptButton=ok;
        if(dialog.ShowDialog(this)==DialogResult.OK&&list.SelectedItem is string selected)homepageAddress.Text=selected;
        return Task.CompletedTask;
    }
    /// <summary>
    /// Validates the address, confirms the cache warning, then writes settings through the journal
    /// before cache clearing.
    /// </summary>
    async Task ApplyManagedHomepageAsync(){
        var profile=SelectedBrowserProfile();var url=BrowserManagement.ValidateHomepage(homepageAddress.Text);
        if(MessageBox.Show(this,$"Change homepage and startup page for {profile} to:\n\n{url}\n\nWARNING: This profile's cache will be cleared AFTER the change is made. Cache deletion cannot be undone. Passwords, bookmarks, cookies and history are not selected for deletion. Close this browser and its background processes.\n\nSettings are backed up first. Restart the browser afterward and verify. Policies or extensions can override the change.",
            "Change homepage and clear cache",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
        await WorkAsync(()=>{var result=BrowserManagement.SetHomepage(profile,url,journal);return$"Homepage settings written for {profile}; {result.CacheFilesRemoved} cache file(s) cleared; {result.CacheFailures.Count} cache warning(s). Restart the browser and verify.\n"+string.Join("\n",result.CacheFailures);});
        // Refreshes the backup list and re-reads the profile so the box shows the homepage as
        // written.
        RefreshBackups();ShowManagedProfile();
    }
    /// <summary>
    /// Shows the selected browser's settings address and the engine's query template for manual
    /// setup. Nothing is changed automatically.
    /// </summary>
    Task SetupBrowserSearchAsync(){
        var profile=SelectedBrowserProfile();var engine=(BrowserSearchEngine)searchEngine.SelectedItem!;var settings=BrowserManagement.SearchSettings(profile.Browser);
        using var dialog=new Form{Text="Set up "+engine.Name+" in "+profile.Browser,Size=new(720,510),StartPosition=FormStartPosition.CenterParent,Font=Font};
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(14),ColumnCount=1,RowCount=5};panel.ColumnStyles.Add(new(SizeType.Percent,100));panel.RowStyles.Add(new(SizeType.Percent,100));for(var row=0;row<4;row++)panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text=
            "Complete this change in "+profile.Browser+":\r\n\r\n"+
            "1. Copy the settings address below. Open the selected browser/profile and paste it in the address bar.\r\n"+
            "2. Select "+engine.Name+" and make it the default. If missing, follow the provider's official instructions or add an engine using the template below if supported. Use a shortcut such as private.\r\n"+
            "3. Search from the address bar and verify the provider.\r\n\r\n"+
            "Firefox uses its search settings or a provider add-on; the template below is for Chromium browsers. Opera may allow only built-in engines as defaults. Managed policies or extensions can prevent changes.\r\n\r\n"+
            "Your browser must confirm the default change. Opening instructions does not apply it. This setup does not clear cache. Official instructions open in your default browser; follow the steps for the browser you selected here."});
        panel.Controls.Add(new TextBox{Text=settings,ReadOnly=true,Dock=DockStyle.Fill});
        var steps=new Button{Text="Copy browser settings address",AutoSize=true};steps.Click+=(_,_)=>Clipboard.SetText(settings);panel.Controls.Add(steps);
        panel.Controls.Add(new TextBox{Text=engine.Template,ReadOnly=true,Dock=DockStyle.Fill});
        var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};
        var copyTemplate=new Button{Text="Copy search URL template",AutoSize=true};copyTemplate.Click+=(_,_)=>Clipboard.SetText(engine.Template);
        var open=new Button{Text="Official setup instructions",AutoSize=true};open.Click+=(_,_)=>{
            try{Process.Start(new ProcessStartInfo(engine.HelpUrl){UseShellExecute=true});}catch(Exception e){MessageBox.Show(dialog,e.Message,ProductTitle);}};
        var close=new Button{Text="Close",AutoSize=true,DialogResult=DialogResult.Cancel};
        buttons.Controls.AddRange(new Control[]{copyTemplate,open,close});panel.Controls.Add(buttons);
        dialog.Controls.Add(panel);dialog.CancelButton=close;dialog.ShowDialog(this);return Task.CompletedTask;
    }

}
