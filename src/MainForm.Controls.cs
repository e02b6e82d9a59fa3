/*
 * Builds and runs the programs, Windows features, threat-feed, tray and website user-agent parts
 * of the main window. Each Build…Tab method adds a page through Page, wires its grid and search
 * events, and sends button work through ActionButton and WorkAsync, which run one job at a time on
 * a worker thread and then re-enable controls. Shared flags such as busy, exitRequested,
 * featuresVerified and loadingFeedSettings decide which buttons are enabled and whether event
 * handlers write settings to disk. The tray code keeps the process alive while background
 * monitoring is on, and it turns a window close into hiding, waiting or exiting.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SystemCleaner;

public sealed partial class MainForm {
    void BuildProgramsTab(){
        var page=Page("Installed programs");
        page.Controls.Add(Note("Find apps you no longer need. Select a program to see its removal method, then choose Uninstall. You can also use Windows' own app-management screens."));
        var toolbar=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        // The search box is a field rather than a local so FilterPrograms can read its text
        // whenever the list is reloaded or the text changes.
        toolbar.Controls.Add(ActionButton("Load / refresh programs",LoadProgramsAsync,true));toolbar.Controls.Add(new Label{Text="Search:",AutoSize=true,Margin=new(8,17,0,0)});toolbar.Controls.Add(programSearch);
        // Kept in a field so UpdateManagementActions can enable it for each selection and relabel
        // it. It starts disabled because no program is selected yet.
        uninstallButton=ActionButton("Uninstall selected",UninstallAsync);uninstallButton.Enabled=false;toolbar.Controls.Add(uninstallButton);
        toolbar.Controls.Add(ActionButton("Windows Installed apps",()=>OpenWindows("ms-settings:appsfeatures")));
        toolbar.Controls.Add(ActionButton("Classic uninstall",()=>OpenWindows(Path.Combine(Environment.SystemDirectory,"control.exe"),"appwiz.cpl")));
        page.Controls.Add(toolbar);
        // FillWeight values are relative shares of the grid width, not pixels. The weights add up
        // to 108, so Program gets about 30/108 ≈ 28% and Version about 11%.
        ConfigureList(programsGrid,("Name","Program",30),("Publisher","Publisher",22),("Version","Version",12),("Type","Type",12),("Scope","Installed for",12),("Availability","Removal",20));
        page.Controls.Add(ListArea(programCount,programsGrid,programDetails));
        // Filtering runs on every keystroke against the in-memory list, so searching never reloads
        // the inventory.
        programSearch.TextChanged+=(_,_)=>FilterPrograms();
        programsGrid.SelectionChanged+=(_,_)=>ShowProgramDetails();
        programDetails.Text="Choose Load / refresh programs. Desktop apps and this user's Store apps are included. Hidden system components and Store frameworks are excluded.";
    }
    /// <summary>
    /// Reloads the inventory on a worker thread, then filters and reports on the UI thread.
    /// </summary>
    async Task LoadProgramsAsync(){
        // inventory is only set inside the worker lambda. It stays null if WorkAsync skipped the
        // job because another one was running, or if the load threw, and the early return below
        // depends on that.
        ProgramInventory? inventory=null;status.Text="Loading installed programs...";
        await WorkAsync(()=>{inventory=InstalledPrograms.Load();return$"Loaded {inventory.Programs.Count} program(s). {inventory.Warnings.Count} coverage warning(s).";});
        if(inventory==null)return;
        // Coverage warnings go to the activity log only after a successful load, one line per
        // warning.
        installedPrograms=inventory.Programs;foreach(var warning in inventory.Warnings)Write("Program inventory: "+warning);
        FilterPrograms();
        // Appended after FilterPrograms because FilterPrograms overwrites programCount.Text. Doing
        // it earlier would lose the warning.
        if(inventory.Warnings.Count>0)programCount.Text+=$"  List may be incomplete: {inventory.Warnings.Count} warning(s); see activity details.";
    }
    void FilterPrograms(){
        var search=programSearch.Text.Trim();
        // An empty search matches every program, because every string contains the empty string.
        // Name and publisher are joined with a space, so a search such as "media" finds a program
        // whose publisher contains it even if its name does not.
        var filtered=installedPrograms.Where(p=>(p.Name+" "+p.Publisher).Contains(search,StringComparison.CurrentCultureIgnoreCase)).ToList();
        // A fresh BindingList replaces the data source on each call, which resets the grid's
        // current row. ShowProgramDetails then re-reads whatever row is current.
        programsGrid.DataSource=new BindingList<InstalledProgram>(filtered);
        programCount.Text=$"{filtered.Count} of {installedPrograms.Count} programs. Select one to review its removal options.";
        ShowProgramDetails();
    }
    /// <summary>
    /// Null when the grid has no current row or the row is not bound to an InstalledProgram. Every
    /// program action re-reads it rather than caching a selection.
    /// </summary>
    InstalledProgram? SelectedProgram=>programsGrid.CurrentRow?.DataBoundItem as InstalledProgram;
    WindowsFeature? SelectedFeature=>featuresGrid.CurrentRow?.DataBoundItem as WindowsFeature;
    /// <summary>
    /// Fills the details box for the current row and then refreshes the buttons. The refresh also
    /// runs on the no-selection path so the Uninstall button is disabled again.
    /// </summary>
    void ShowProgramDetails(){
        if(SelectedProgram is not {} program){programDetails.Text="No program selected. Load the list or change your search.";UpdateManagementActions();return;}
        try{
            var plan=InstalledPrograms.Plan(program);
            // The text is chosen in order: a NoRemove flag wins first, then the "Settings" plan,
            // then a label per method. "Vendor" and "MSI" get their own names, and any other
            // method is described as Store package removal.
            programDetails.Text=$"{program.Name}\r\nPublisher: {program.Publisher} | Version: {program.Version} | {program.Scope}\r\n"+
                (program.NoRemove?"Windows or the publisher marks this app as non-removable. Use Windows Settings for available options.":plan.Method=="Settings"?"No supported registered uninstaller was found. Use Windows Installed apps or Classic uninstall.":
                 "Removal method: "+(plan.Method=="Vendor"?"Publisher's registered uninstaller":plan.Method=="MSI"?"Windows Installer":"Windows Store package removal (current user)")+"\r\n"+plan.Preview)+
                "\r\nUninstalling can remove app data. This action has no undo backup in System Cleaner.";
        }catch(Exception e){programDetails.Text=e.Message+" Use Windows Installed apps for other options.";}
        UpdateManagementActions();
    }
    /// <summary>
    /// Confirms with the user, then removes or launches the uninstaller for the selected program.
    /// </summary>
    async Task UninstallAsync(){
        // Repeats the button's rules because the click can arrive after the selection or list has
        // changed.
        if(SelectedProgram is not {} program||program.NoRemove)return;
        // The plan is recomputed at click time, so the confirmation shows the method that will
        // actually run.
        var plan=InstalledPrograms.Plan(program);
        // Programs without a supported uninstaller are sent to Windows' own apps page instead of
        // being uninstalled here.
        if(plan.Method=="Settings"){await OpenWindows("ms-settings:appsfeatures");return;}
        if(MessageBox.Show(this,$"Uninstall {program.Name}?\n\nPublisher: {program.Publisher}\nInstalled for: {program.Scope}\n\n{plan.Preview}\n\nThe app and some of its data may be removed. This action cannot be undone here. "+(plan.Method=="Store"?"Only the current user's package will be removed.":"The publisher's removal process may request administrator access. Follow its prompts."),"Uninstall program",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
        var removed=false;
        await WorkAsync(()=>{
            // Revalidate runs on the worker thread just before acting. If it throws, WorkAsync
            // reports the failure and no removal is started.
            InstalledPrograms.Revalidate(program);
            if(plan.Method=="Store"){
                // The Store path waits for the removal script to finish. removed is set only after
                // Run returns, so a thrown error leaves it false and skips the reload.
                var result=WindowsCommand.Run(InstalledPrograms.StoreRemovalScript(plan.Package!),600000);removed=true;return result;
            }
            // Vendor and MSI plans go through Launch, and its returned text becomes the status
            // message.
            return InstalledPrograms.Launch(plan);});
        // Only the Store path triggers an automatic reload. For the other methods, the user is
        // told to refresh after the uninstaller's own prompts.
        if(removed)await LoadProgramsAsync();else programCount.Text="If the uninstaller opened, follow its prompts, then choose Load / refresh programs to check the result.";
    }
    void BuildFeaturesTab(){
        var page=Page("Windows features");
        page.Controls.Add(Note("Turn Windows optional features on or off. Select one feature and review its status before making a change. Windows may download components or adjust dependencies. Your PC will never restart automatically."));
        var toolbar=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        toolbar.Controls.Add(ActionButton("Load / refresh features (admin)",LoadFeaturesAsync,true));toolbar.Controls.Add(new Label{Text="Search:",AutoSize=true,Margin=new(8,17,0,0)});toolbar.Controls.Add(featureSearch);
        // Both buttons share ChangeFeatureAsync and differ only by the enable flag. They stay
        // disabled until a verified list is loaded and a feature is selected.
        enableFeatureButton=ActionButton("Turn on",()=>ChangeFeatureAsync(true));disableFeatureButton=ActionButton("Turn off",()=>ChangeFeatureAsync(false));
        toolbar.Controls.Add(enableFeatureButton);toolbar.Controls.Add(disableFeatureButton);enableFeatureButton.Enabled=false;disableFeatureButton.Enabled=false;
        toolbar.Controls.Add(ActionButton("Windows Features dialog",()=>OpenWindows(Path.Combine(Environment.SystemDirectory,"optionalfeatures.exe"))));
        toolbar.Controls.Add(ActionButton("Other optional components",()=>OpenWindows("ms-settings:optionalfeatures")));
        page.Controls.Add(toolbar);
        // Weights 45/25/40 share the width in proportion, about 41%, 23% and 36%.
        ConfigureList(featuresGrid,("DisplayName","Windows feature",45),("Status","Status",25),("Name","Windows identifier",40));
        page.Controls.Add(ListArea(featureCount,featuresGrid,featureDetails));
        featureSearch.TextChanged+=(_,_)=>FilterFeatures();
        featuresGrid.SelectionChanged+=(_,_)=>ShowFeatureDetails();
        featureDetails.Text="Choose Load / refresh features and approve the Windows administrator prompt using the same Windows account. Changes are made one feature at a time. Other optional components, such as language tools, can be managed in Windows Settings.";
    }
    /// <summary>
    /// Reads the optional feature list through MaintenanceBroker and marks it verified only when
    /// parsing succeeds.
    /// </summary>
    async Task LoadFeaturesAsync(){
        List<WindowsFeature>? loaded=null;
        // Cleared before loading so Turn on and Turn off stay disabled during the load and after
        // any failure.
        featuresVerified=false;status.Text="Loading Windows features. Check for an administrator prompt...";
        // The PowerShell pipeline emits one Name/State hashtable per feature. The @() wrapper
        // keeps the output an array even when zero or one feature comes back.
        // GetAwaiter().GetResult() blocks only the worker thread, not the UI.
        await WorkAsync(()=>{loaded=WindowsFeatures.Parse(MaintenanceBroker.RunAsync("@(Get-WindowsOptionalFeature -Online -ErrorAction Stop | ForEach-Object { @{Name=$_.FeatureName; State=$_.State.ToString()} })",true).GetAwaiter().GetResult());return$"Loaded {loaded.Count} Windows optional features.";});
        // A null list means the load failed or was skipped. featuresVerified then stays false.
        if(loaded==null)return;
        windowsFeatures=loaded;featuresVerified=true;FilterFeatures();
    }
    void FilterFeatures(){
        var search=featureSearch.Text.Trim();
        // Status text is part of the search haystack too, so typing a state word filters by state
        // as well as by name.
        var filtered=windowsFeatures.Where(f=>(f.DisplayName+" "+f.Name+" "+f.Status).Contains(search,StringComparison.CurrentCultureIgnoreCase)).ToList();
        featuresGrid.DataSource=new BindingList<WindowsFeature>(filtered);
        // Pending changes are checked across the whole list, not just the filtered rows, so the
        // restart notice shows even when the pending feature is filtered out.
        var pending=windowsFeatures.Any(f=>f.State is "EnablePending" or "DisablePending");
        featureCount.Text=$"{filtered.Count} of {windowsFeatures.Count} features."+(pending?"  Restart needed: Windows has pending feature changes.":"  Select a feature to turn it on or off.");
        // The count label switches to a different text color while any feature has a pending
        // change.
        featureCount.ForeColor=pending?Color.FromArgb(151,88,0):Color.FromArgb(25,43,65);
        ShowFeatureDetails();
    }
    void ShowFeatureDetails(){
        // Pending features get restart guidance instead of change guidance. The button state for
        // them comes from the feature's CanEnable and CanDisable values.
        featureDetails.Text=SelectedFeature is not {} feature?"No feature selected. Load the list or change your search.":
            $"{feature.DisplayName}\r\nWindows identifier: {feature.Name}\r\nCurrent status: {feature.Status}\r\n"+
            (feature.State is "EnablePending" or "DisablePending"?
                "Restart Windows at a convenient time, then refresh this list. Further changes are unavailable while this feature has a pending restart.":
                "Turning on may enable required parent features and download components. Turning off may affect programs or dependent features. Feature changes are not included in cleanup undo backups. Use the Windows Features dialog for Windows' own feature descriptions.");
        UpdateManagementActions();
    }
    /// <summary>
    /// Shared button-state refresh for the programs and features tabs. WorkAsync calls it after
    /// every job, after it has re-enabled all buttons.
    /// </summary>
    void UpdateManagementActions(){
        // The null checks allow calls before the matching tab has created its buttons.
        if(uninstallButton!=null){
            uninstallButton.Enabled=!busy&&SelectedProgram is {NoRemove:false};
            // Plan can throw for a program. In that case the button is disabled rather than
            // letting the exception escape a selection or refresh event.
            try{uninstallButton.Text=SelectedProgram!=null&&InstalledPrograms.Plan(SelectedProgram).Method=="Settings"?"Windows uninstall options":"Uninstall selected";}catch{uninstallButton.Enabled=false;}
        }
        // A feature change needs three things: no job running, a list confirmed by a successful
        // load or change, and a selected feature that reports it can move in that direction.
        if(enableFeatureButton!=null)enableFeatureButton.Enabled=!busy&&featuresVerified&&SelectedFeature?.CanEnable==true;
        if(disableFeatureButton!=null)disableFeatureButton.Enabled=!busy&&featuresVerified&&SelectedFeature?.CanDisable==true;
    }
    /// <summary>
    /// Confirms a single feature change, runs it through MaintenanceBroker, and rebuilds the list
    /// from the returned JSON.
    /// </summary>
    async Task ChangeFeatureAsync(bool enable){
        // featuresVerified is checked again because the list may have been invalidated since the
        // button was enabled.
        if(SelectedFeature is not {} feature||!featuresVerified)return;
        // The script is built before the confirmation, so an exception from ChangeScript reaches
        // ActionButton's handler before any prompt appears.
        var script=WindowsFeatures.ChangeScript(feature,enable);
        if(MessageBox.Show(this,$"Turn {(enable?"on":"off")} {feature.DisplayName}?\n\nWindows identifier: {feature.Name}\nCurrent status: {feature.Status}\n\n"+(enable?"Windows may download components and enable required parent features.":"Programs using this feature may stop working. Windows may also disable dependent features.")+"\n\nAdministrator approval may be requested. Windows will not restart automatically. Review the result before closing the app.",
            "Change Windows feature",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
        // The list counts as unverified from here on. It becomes verified again only if the broker
        // returns a result.
        JsonNode? result=null;featuresVerified=false;status.Text="Windows is updating the feature. This can take several minutes...";
        await WorkAsync(()=>{result=MaintenanceBroker.RunAsync(script,true).GetAwaiter().GetResult();return"Windows feature operation completed: "+feature.DisplayName;});
        // With no result, the feature's real state is unknown. The buttons stay disabled until the
        // user reloads.
        if(result==null){featureCount.Text="The result could not be confirmed. Reload Windows features before making another change.";return;}
        // The result carries the refreshed feature list under "Features", so no separate reload is
        // needed after a successful change.
        windowsFeatures=WindowsFeatures.Parse(result["Features"]);featuresVerified=true;FilterFeatures();
        // A restart is reported if Windows set RestartNeeded or if any feature is now
        // EnablePending or DisablePending. For example, RestartNeeded false with one
        // DisablePending feature still gives restart true.
        var restart=(result["RestartNeeded"]?.GetValue<bool>()??false)||windowsFeatures.Any(f=>f.State is "EnablePending" or "DisablePending");
        var message=$"{feature.DisplayName}: {result["State"]}."+(restart?" Restart needed. Save your work and restart Windows when convenient.":" No restart was requested by Windows.");
        featureCount.Text=message;status.Text=message;Write(message);
        // The confirmation dialog is skipped while exiting or when the window is hidden in the
        // tray. The message still reaches the label, status line and log.
        if(!exitRequested&&Visible)MessageBox.Show(this,message,"Windows feature updated",MessageBoxButtons.OK,MessageBoxIcon.Information);
    }
    /// <summary>
    /// Starts a path, shell URI or program through the shell, so URIs and a control-panel argument
    /// open the same way. It returns a completed Task to fit ActionButton's Func&lt;Task&gt;, and a
    /// Process.Start exception reaches ActionButton's catch.
    /// </summary>
    static Task OpenWindows(string path,string arguments="")
    {Process.Start(new ProcessStartInfo(path,arguments){UseShellExecute=true,WindowStyle=ProcessWindowStyle.Normal});return Task.CompletedTask;}
    /// <summary>
    /// Walks the whole control tree recursively. The constructor calls it once after all tabs
    /// exist, so dialogs built later keep default styling.
    /// </summary>
    static void ApplyTheme(Control parent){
        foreach(Control control in parent.Controls){
            if(control is DataGridView grid){
                grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.FixedSingle;grid.GridColor=Color.FromArgb(230,235,243);
                grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;grid.EnableHeadersVisualStyles=false;
                grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;
                // EnableHeadersVisualStyles is turned off just above. Without that, the header
                // colors set here would not be drawn.
                grid.ColumnHeadersDefaultCellStyle=new(){BackColor=Color.FromArgb(236,242,249),ForeColor=Color.FromArgb(25,43,65),Font=new("Segoe UI",10,FontStyle.Bold),Padding=new(4,8,4,8)};
                grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                grid.DefaultCellStyle.Padding=new(4,6,4,6);grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(218,234,255);
                grid.DefaultCellStyle.SelectionForeColor=Color.FromArgb(20,45,78);
                grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(248,250,253);
                // Fixed row template height. The scan grid also uses AutoSizeRowsMode.AllCells, so
                // its wrapped cells can grow taller.
                grid.RowTemplate.Height=36;
            }
            // Only read-only text boxes get the darker text color, which leaves editable inputs
            // unchanged.
            if(control is TextBox box&&box.ReadOnly)box.ForeColor=Color.FromArgb(40,58,79);
            ApplyTheme(control);
        }
    }
    /// <summary>
    /// Lets the user pick recorded domain blocks to undo, then reverses them through
    /// DomainProtection on a worker thread.
    /// </summary>
    async Task ReverseProtectionAsync(){
        // Checked here as well as in WorkAsync because this method opens a modal dialog before
        // WorkAsync runs.
        if(busy||exitRequested)return;
        // The domain list comes from entries recorded in the journal, so blocks added by other
        // software never appear.
        var protection=new DomainProtection(journal);var domains=protection.Domains();
        if(domains.Count==0){
            MessageBox.Show(this,"No domain protection additions are recorded for this Windows account. This option uses the app's undo backups; blocks set by another app or administrator must be managed at their source.",
                "Reverse domain protection",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
        using var dialog=new Form{Text="Reverse domain protection",StartPosition=FormStartPosition.CenterParent,Size=new(660,510),MinimumSize=new(590,440),Font=Font,MinimizeBox=false,MaximizeBox=false};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(16),ColumnCount=1,RowCount=4};
        layout.ColumnStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.AutoSize));layout.RowStyles.Add(new(SizeType.AutoSize));
        var note=Note("Choose sites to unblock in Edge, Chrome and Brave. Removes only protection entries added by this app; newer policy values are preserved. Restart browsers afterward and check their policy pages.");
        note.MaximumSize=new(570,0);layout.Controls.Add(note);
        // CheckOnClick lets a single click toggle an item. Without it, the first click only
        // selects the item.
        var sites=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,HorizontalScrollbar=true};sites.Items.AddRange(domains.Cast<object>().ToArray());layout.Controls.Add(sites);
        var note2=Note("Blocked sites rules stay in your list. Remove a site's rule there before using Apply domain protection again, or it will be blocked again. Other browser or organization policies may still block access.");
        note2.MaximumSize=new(570,0);layout.Controls.Add(note2);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        // Select all checks every item through SetItemChecked, which also raises ItemCheck and so
        // keeps the Unblock button state in step.
        var all=new Button{Text="Select all",AutoSize=true};all.Click+=(_,_)=>{for(int i=0;i<sites.Items.Count;i++)sites.SetItemChecked(i,true);};
        // Unblock starts disabled. Its DialogResult closes the dialog with OK when it is clicked.
        var reverse=new Button{Text="Unblock selected sites",AutoSize=true,Enabled=false,DialogResult=DialogResult.OK};
        // ItemCheck fires before the check state changes, so CheckedItems does not yet include the
        // change. The handler adds 1 or subtracts 1 to predict the new count. For example, with
        // nothing checked, checking one item gives 0+1=1, which enables the button.
        sites.ItemCheck+=(_,e)=>reverse.Enabled=sites.CheckedItems.Count+(e.NewValue==CheckState.Checked?1:-1)>0;
        var cancel=new Button{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel};
        buttons.Controls.AddRange(new Control[]{all,reverse,cancel});layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);dialog.AcceptButton=reverse;dialog.CancelButton=cancel;
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        // Checked items are read after the dialog closes, which still works because the using
        // scope has not yet disposed it. An empty selection does nothing.
        var selected=sites.CheckedItems.Cast<string>().ToList();if(selected.Count==0)return;
        // Failures are listed one per line after the first line. Only that first line reaches the
        // status bar.
        await WorkAsync(()=>{var result=protection.Reverse(selected);return$"{result.Removed} protection entry/entries reversed; {result.Failures.Count} failure(s). Restart browsers and verify access. Blocked sites rules remain.\n"+string.Join("\n",result.Failures);});
        // Runs after the reversal whether or not it succeeded, so the Undo list reflects restored
        // entries.
        RefreshBackups();
    }
    /// <summary>
    /// Wires the scan grid so checkbox edits take effect at once and review-only rows cannot be
    /// selected for repair.
    /// </summary>
    void ConfigureScanReview(){
        grid.DataBindingComplete+=(_,_)=>UpdateScanActions();
        grid.SelectionChanged+=(_,_)=>UpdateScanActions();
        // A checkbox edit would normally commit only when focus leaves the cell. Committing on the
        // dirty state makes CellValueChanged fire on the click itself, so the Repair count updates
        // immediately.
        grid.CurrentCellDirtyStateChanged+=(_,_)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
        grid.CellValueChanged+=(_,_)=>UpdateScanActions();
        // Cancels editing of the Select column on rows whose finding is not repairable, even if a
        // click reaches the cell.
        grid.CellBeginEdit+=(_,e)=>{if(e.ColumnIndex==0&&grid.Rows[e.RowIndex].DataBoundItem is Finding protectedRow&&!protectedRow.Repairable)e.Cancel=true;};
        // The Select column is excluded so toggling a checkbox does not also open the details
        // dialog.
        grid.CellDoubleClick+=(_,e)=>{if(e.RowIndex>=0&&e.ColumnIndex!=0)ShowFindingDetails();};
        grid.CellPainting+=(_,e)=>{
            // Custom painting applies only to the Select cell of non-repairable rows. Headers and
            // every other cell paint normally.
            if(e.RowIndex<0||e.ColumnIndex!=0||grid.Rows[e.RowIndex].DataBoundItem is not Finding reviewOnly||reviewOnly.Repairable)return;
            // Paints background, borders and selection, but drops the content foreground, which is
            // the checkbox glyph. The dash drawn next replaces it.
            e.Paint(e.ClipBounds,DataGridViewPaintParts.All^DataGridViewPaintParts.ContentForeground);
            TextRenderer.DrawText(e.Graphics,"—",grid.Font,e.CellBounds,Color.Gray,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            e.Handled=true;
        };
    }
    /// <summary>
    /// Syncs per-row checkbox state with each finding and recomputes the Repair and Review button
    /// states.
    /// </summary>
    void UpdateScanActions(){
        foreach(DataGridViewRow row in grid.Rows){
            if(row.DataBoundItem is Finding finding){
                // Marking the cell read-only adds to the CellBeginEdit cancel as a second guard
                // for review-only rows.
                row.Cells[0].ReadOnly=!finding.Repairable;
                row.Cells[0].ToolTipText=finding.Repairable?"Select this item for a backed-up repair.":"Review only. Select the row and choose Review finding; no automatic repair is available.";
            }
        }
        // Counted from the bound findings list rather than the grid cells, and only repairable
        // selected findings count.
        var selectedRepairs=findings.Count(f=>f.Repairable&&f.Selected);
        if(repairSelectedButton!=null){repairSelectedButton.Text=$"Repair selected ({selectedRepairs})";repairSelectedButton.Enabled=!busy&&!exitRequested&&selectedRepairs>0;}
        // Review needs only a current finding row, whether or not it is repairable.
        if(reviewFindingButton!=null)reviewFindingButton.Enabled=!busy&&!exitRequested&&grid.CurrentRow?.DataBoundItem is Finding;
    }
    /// <summary>
    /// Shows the full review text for the current finding in a modal dialog with a folder shortcut.
    /// </summary>
    void ShowFindingDetails(){
        if(grid.CurrentRow?.DataBoundItem is not Finding finding)return;
        using var dialog=new Form{Text="Finding details — "+ProductTitle,StartPosition=FormStartPosition.CenterParent,Size=new(900,650),MinimumSize=new(650,450),Font=Font,Icon=Icon};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(18),ColumnCount=1,RowCount=2};
        layout.ColumnStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new TextBox{ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Text=FindingReviewText.Describe(finding)});
        var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};
        var openFolder=new Button{Text="Open containing folder",AutoSize=true,Padding=new(8)};
        // A folder is derived only from a fully qualified location. Relative or non-path locations
        // leave folder null, and an ArgumentException from an invalid path is ignored.
        string? folder=null;try{if(Path.IsPathFullyQualified(finding.Location))folder=Path.GetDirectoryName(finding.Location);}catch(ArgumentException){}
        // The folder's existence is checked once when the dialog opens. The button is disabled if
        // the folder is missing at that moment.
        openFolder.Enabled=folder!=null&&Directory.Exists(folder);
        openFolder.Click+=(_,_)=>{if(folder!=null)Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});};
        var close=new Button{Text="Close",DialogResult=DialogResult.OK,AutoSize=true,Padding=new(8)};
        buttons.Controls.Add(openFolder);buttons.Controls.Add(close);dialog.CancelButton=close;
        layout.Controls.Add(buttons);dialog.Controls.Add(layout);dialog.ShowDialog(this);
    }
    /// <summary>
    /// Builds the URLhaus page and wires the settings controls so edits are saved, with key edits
    /// debounced.
    /// </summary>
    void BuildThreatFeedsTab(){
        var page=Page("Threat intelligence");
        page.Controls.Add(Note("Use URLhaus malware-host reports to expand the scanner's checks. Download with your Auth-Key, or import an official CSV export. Only records marked online and malware_download are used. Your files and scan results are never sent to URLhaus."));
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        buttons.Controls.Add(ActionButton("Download latest list",UpdateFeedAsync,true));
        buttons.Controls.Add(ActionButton("Import URLhaus CSV",ImportFeedAsync));
        buttons.Controls.Add(ActionButton("Save key settings",SaveFeedKeyAsync));
        buttons.Controls.Add(ActionButton("Get an Auth-Key",()=>OpenWindows("https://auth.abuse.ch/")));
        buttons.Controls.Add(ActionButton("API documentation",()=>OpenWindows("https://urlhaus.abuse.ch/api/")));
        page.Controls.Add(buttons);
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,AutoScroll=true};
        panel.ColumnStyles.Add(new(SizeType.Percent,100));
        // Six auto-sized rows for the controls and notes, and a seventh row that fills the
        // remaining height for the long help text.
        for(var row=0;row<6;row++)panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent,100));
        panel.Controls.Add(feedEnabled);
        var keyRow=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true,Padding=new(6,4,6,4)};
        keyRow.Controls.Add(new Label{Text="Auth-Key:",AutoSize=true,Margin=new(0,5,12,0)});keyRow.Controls.Add(feedKey);
        panel.Controls.Add(keyRow);panel.Controls.Add(rememberFeedKey);panel.Controls.Add(feedKeySaveStatus);panel.Controls.Add(feedStatus);
        panel.Controls.Add(Note("The cache is stored in the URLhaus folder beside this program. Download checks reuse a valid cache for one hour without calling the API; failed attempts have a five-minute cooldown. Scans work offline with the last good copy."));
        panel.Controls.Add(new TextBox{ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Text=
            "HOW MATCHES ARE USED\r\n\r\n"+
            "URLhaus matches are shown separately as review-only findings with a reported example URL. They identify an association with a reported malware host, not proof that the local reference is malicious. Shared hosting can create false positives. Only the exact reported hostname or IP address is matched; parent domains and sibling hosts are not expanded.\r\n\r\n"+
            "To repair or block a domain you have reviewed, add it on Blocked sites, then scan again and apply protection. Personal rules keep their existing repair behavior. Large feed lists are not copied into browser policies.\r\n\r\n"+
            "The recent.csv export covers recent reports rather than the complete URLhaus history. Offline and unknown-status records are excluded. URLhaus focuses on malware distribution; it does not replace your own unwanted-site rules or antivirus.\r\n\r\n"+
            "A valid abuse.ch Auth-Key and appropriate account access are required for downloads. The official API receives your IP address and key. No local filenames, installed apps, browser settings or scan findings are submitted. Keys are never included in reports or logs. Remembering a key stores it in plain text in URLhaus\\settings.json beside this app for portability. Anyone who can read that folder can use the key. Uncheck Remember before sharing the folder.\r\n\r\n"+
            "Imported CSV files must use the URLhaus commented column header. Their provenance cannot be verified by this app; import a file downloaded from the official service. See URLhaus documentation for usage terms."});
        page.Controls.Add(panel);
        // Reloads settings from disk and changes only Enabled, so other stored fields such as the
        // key are kept. The loadingFeedSettings guard stops this from saving while
        // LoadThreatFeedSettings sets the checkbox.
        feedEnabled.CheckedChanged+=(_,_)=>{
            if(loadingFeedSettings)return;
            try{var settings=feedStore.LoadSettings();settings.Enabled=feedEnabled.Checked;feedStore.SaveSettings(settings);feedSettings=settings;RefreshFeedStatus();}
            catch(Exception){Write("URLhaus scan preference could not be saved. The current checkbox still applies to this session.");}};
        // Toggling Remember saves at once rather than waiting for the debounce timer. Turning it
        // off clears any stored key through PersistFeedKeySettings.
        rememberFeedKey.CheckedChanged+=(_,_)=>{if(loadingFeedSettings)return;feedKeySettingsDirty=true;FlushFeedKeySettings();};
        // Key edits only mark the settings dirty when Remember is on. Otherwise the key stays in
        // memory.
        feedKey.TextChanged+=(_,_)=>{
            if(loadingFeedSettings||!rememberFeedKey.Checked)return;
            // Restarting the 500 ms timer on each keystroke debounces saving. Typing a
            // 40-character key quickly causes one save, about half a second after the last
            // keystroke.
            feedKeySettingsDirty=true;feedKeySaveStatus.Text="Saving remembered key...";feedKeySaveTimer.Stop();feedKeySaveTimer.Start();};
        feedKeySaveTimer.Tick+=(_,_)=>FlushFeedKeySettings();
        // Flushes any pending key edit that the timer has not saved yet when the window starts
        // closing.
        FormClosing+=(_,_)=>FlushFeedKeySettings();
        // Disposed only after the form has closed, because the FormClosing flush above still calls
        // Stop on this timer.
        FormClosed+=(_,_)=>feedKeySaveTimer.Dispose();
    }
    /// <summary>
    /// Copies stored feed settings into the controls while suppressing the change handlers that
    /// would write them back.
    /// </summary>
    void LoadThreatFeedSettings(){
        loadingFeedSettings=true;
        try{
            feedSettings=feedStore.LoadSettings();feedEnabled.Checked=feedSettings.Enabled;
            // Remember is shown as on if the flag is set or any form of key is stored. An existing
            // key therefore keeps being remembered.
            rememberFeedKey.Checked=feedSettings.RememberAuthKey||feedSettings.AuthKey!=null||feedSettings.ProtectedAuthKey!=null;
            // A plain-text key takes priority over a protected one. The protected form is read
            // only when no plain key exists.
            if(feedSettings.AuthKey!=null){feedKey.Text=feedSettings.AuthKey;feedKeySaveStatus.Text="Remembered key loaded from the app's portable URLhaus folder.";}
            else if(feedSettings.ProtectedAuthKey!=null){
                // The protected key can only be decrypted for the account that stored it. If that
                // fails, the user is asked to enter the key again, and the log message includes no
                // key value.
                try{feedKey.Text=ThreatFeedStore.UnprotectKey(feedSettings.ProtectedAuthKey);feedKeySaveStatus.Text="Remembered key loaded for this Windows account.";}
                catch(Exception){feedKeySaveStatus.Text="Saved key could not be read for this account. Enter the key again.";Write("Saved URLhaus key could not be decrypted for this Windows account. Enter it again on Threat intelligence.");}
            }else feedKeySaveStatus.Text=rememberFeedKey.Checked?"Remember key is on. Enter an Auth-Key to save it automatically.":"Key stays in memory unless Remember key is selected.";
        }catch(Exception){Write("URLhaus settings could not load. Configure Threat intelligence before using the feed.");}
        finally{loadingFeedSettings=false;RefreshFeedStatus();}
    }
    /// <summary>
    /// Uses requireValidKey true, so an invalid key throws out to ActionButton's message box before
    /// the saved confirmation is shown.
    /// </summary>
    Task SaveFeedKeyAsync(){PersistFeedKeySettings(true);status.Text="URLhaus settings saved.";return Task.CompletedTask;}
    /// <summary>
    /// Writes the checkbox states and, when Remember is on, the trimmed key to the settings store.
    /// </summary>
    void PersistFeedKeySettings(bool requireValidKey){
        // Starts from the settings on disk so stored fields this method does not touch are kept.
        // Stopping the timer prevents a second save right after this one.
        feedKeySaveTimer.Stop();var settings=feedStore.LoadSettings();settings.Enabled=feedEnabled.Checked;settings.RememberAuthKey=rememberFeedKey.Checked;
        var incomplete=false;
        // Turning Remember off or clearing the box removes both the plain and the protected key.
        if(!rememberFeedKey.Checked||string.IsNullOrWhiteSpace(feedKey.Text)){settings.AuthKey=null;settings.ProtectedAuthKey=null;}
        else{
            // A valid key is stored in plain text and the protected field is cleared, so only one
            // stored form remains.
            try{ThreatFeedStore.ValidateKey(feedKey.Text.Trim());settings.AuthKey=feedKey.Text.Trim();settings.ProtectedAuthKey=null;}
            catch(ArgumentException)when(!requireValidKey){incomplete=true;}
        }
        // Dirty stays true after an incomplete save, so the next flush tries again once the key is
        // complete.
        feedStore.SaveSettings(settings);feedSettings=settings;feedKeySettingsDirty=incomplete;
        feedKeySaveStatus.Text=!rememberFeedKey.Checked?"Saved key removed. This session's key will not be remembered.":
            incomplete?"Enter a complete Auth-Key. Any previously saved key is preserved until the replacement is valid.":
            settings.AuthKey==null?"Remember key is on. Enter an Auth-Key to save it automatically.":
            "Key saved beside this app in URLhaus\\settings.json (plain text). Do not share this folder with the key saved.";
    }
    /// <summary>
    /// Saves pending key settings only when they are dirty and no load is in progress. It runs from
    /// the timer, on form closing and before a download.
    /// </summary>
    void FlushFeedKeySettings(){
        feedKeySaveTimer.Stop();
        if(loadingFeedSettings||!feedKeySettingsDirty)return;
        try{PersistFeedKeySettings(false);}
        catch(Exception){feedKeySaveStatus.Text="Key could not be saved. Check folder permissions and try Save key settings.";Write("URLhaus key settings could not be saved. No key value was logged.");}
    }
    /// <summary>
    /// Rebuilds the feed status text from the cached snapshot and the store paths. A snapshot
    /// updated 30 hours ago is older than 24 hours and gets the stale-cache notice appended.
    /// </summary>
    void RefreshFeedStatus(){
        try{var snapshot=feedStore.LoadSnapshot();feedStatus.Text=(feedEnabled.Checked?"Included in scans. ":"Not included in scans. ")+(snapshot?.Summary??"No cached list. Download or import one to get started.")+"\r\nCache: "+feedStore.CachePath+"\r\nSettings / remembered key: "+feedStore.SettingsPath+(snapshot!=null&&DateTimeOffset.UtcNow-snapshot.UpdatedAt>TimeSpan.FromHours(24)?"\r\nThis cache is more than 24 hours old. Download a new copy.":"");}
        catch(Exception){feedStatus.Text="Cached indicators could not be read. Download or import a new copy. Personal blocked-site rules remain available.";}
    }
    async Task UpdateFeedAsync(){
        // Flushes first so a remembered key typed just before the click is saved before the
        // download uses it.
        FlushFeedKeySettings();
        // The key is read on the UI thread because the worker lambda must not touch controls.
        var key=feedKey.Text.Trim();status.Text="Checking the portable URLhaus cache...";
        // LastUpdateUsedCache is read after UpdateAsync completes, so the message says whether the
        // store served its cache or downloaded a new copy.
        await WorkAsync(()=>{var snapshot=feedStore.UpdateAsync(key).GetAwaiter().GetResult();return (feedStore.LastUpdateUsedCache?"Using fresh portable cache; no API request was made. ":"Downloaded and saved beside the program. ")+snapshot.Summary;});
        RefreshFeedStatus();
    }
    async Task ImportFeedAsync(){
        using var dialog=new OpenFileDialog{Filter="URLhaus CSV export|*.csv|All files|*.*",Title="Import official URLhaus CSV export"};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        // The file path is captured before WorkAsync so the worker does not read the disposed
        // dialog.
        var path=dialog.FileName;await WorkAsync(()=>feedStore.Import(path).Summary+". To include it, enable the checkbox on Threat intelligence.");RefreshFeedStatus();
    }
    /// <summary>
    /// Sets up the tray icon, its menu and the window events that move the app between the taskbar
    /// and the tray.
    /// </summary>
    void InitializeTray(){
        trayIcon.Text=ProductTitle;trayIcon.Icon=applicationTrayIcon;trayIcon.ContextMenuStrip=trayMenu;
        var open=new ToolStripMenuItem("Open "+ProductTitle);open.Click+=(_,_)=>RestoreFromTray();
        // The tray item flips the main checkbox, so all monitoring side effects run in the
        // checkbox's CheckedChanged handler.
        trayIcon.DoubleClick+=(_,_)=>RestoreFromTray();trayMonitoring.Click+=(_,_)=>{if(!exitRequested)backgroundMonitor.Checked=!backgroundMonitor.Checked;};
        // A scan started from the tray runs as a background scan when the window is hidden, so
        // failures become balloon tips instead of message boxes.
        trayScan.Click+=async(_,_)=>{if(!busy&&!exitRequested)await ScanAsync(!Visible);};trayExit.Click+=(_,_)=>RequestExit();
        trayMenu.Items.AddRange(new ToolStripItem[]{open,trayStatus,new ToolStripSeparator(),trayMonitoring,trayScan,new ToolStripSeparator(),trayExit});
        trayMenu.Opening+=(_,_)=>UpdateTrayMenu();
        // Single place where monitoring is switched: it drives the timer, the tray icon's
        // visibility and the saved preference.
        backgroundMonitor.CheckedChanged+=(_,_)=>{
            monitor.Enabled=backgroundMonitor.Checked&&!exitRequested;
            // Turning monitoring off hides the tray icon, so a hidden window is restored first.
            // Otherwise the app would have neither a window nor a tray icon.
            if(!backgroundMonitor.Checked&&!Visible&&IsHandleCreated)RestoreFromTray();
            trayIcon.Visible=backgroundMonitor.Checked;UpdateTrayMenu();
            // Skipped while LoadMonitorPreferences applies the stored value, so loading does not
            // write it back or log a change message.
            if(!loadingMonitorPreferences){
                try{monitorPreferences.Save(backgroundMonitor.Checked);}
                catch(Exception){Write("Monitoring preference could not be saved. Your choice still applies to this session.");}
                var message=backgroundMonitor.Checked?"Background monitoring enabled. Minimize or close to keep scanning in the clock tray; use the tray menu's Exit to quit.":"Background monitoring stopped. Closing the window will exit the app.";
                Write(message);status.Text=message;
            }
        };
        Resize+=(_,_)=>{
            // RestoreFromTray sets WindowState, which raises Resize. The guard stops that handler
            // from re-hiding the window or recording a state mid-restore.
            if(restoringFromTray)return;
            if(WindowState==FormWindowState.Minimized&&backgroundMonitor.Checked&&!exitRequested)HideToTray();
            else if(WindowState!=FormWindowState.Minimized)restoreWindowState=WindowState;
        };
        // A second FormClosing handler. The feed-key flush registered by BuildThreatFeedsTab runs
        // alongside it.
        FormClosing+=HandleWindowClosing;
        // Cleanup runs only when the form is really closed. Hiding to the tray cancels
        // FormClosing, so FormClosed does not fire then.
        FormClosed+=(_,_)=>{monitor.Stop();trayIcon.Visible=false;trayIcon.Dispose();trayMenu.Dispose();monitor.Dispose();applicationTrayIcon.Dispose();applicationWindowIcon.Dispose();};
    }
    /// <summary>
    /// Applies the stored monitoring choice. Setting Checked runs the CheckedChanged handler, which
    /// starts the timer and shows the tray icon.
    /// </summary>
    void LoadMonitorPreferences(){
        loadingMonitorPreferences=true;
        // On a load failure the checkbox is not changed, so monitoring stays off.
        try{backgroundMonitor.Checked=monitorPreferences.Load().Enabled;}
        catch(Exception){Write("Monitoring preference could not load. Background monitoring remains off.");}
        finally{loadingMonitorPreferences=false;UpdateTrayMenu();}
    }
    void UpdateTrayMenu(){
        trayMonitoring.Checked=backgroundMonitor.Checked;trayMonitoring.Enabled=!exitRequested;
        trayScan.Enabled=!busy&&!exitRequested&&rulesAvailable;
        // The status line checks states in priority order: pending exit, then a running job, then
        // whether monitoring is on.
        trayStatus.Text=exitRequested?"Waiting for current operation before exit":busy?"Operation in progress":backgroundMonitor.Checked?"Monitoring every 5 minutes":"Monitoring paused";
        // Exit is disabled once requested, so repeated clicks cannot queue more exits.
        trayExit.Text=exitRequested?"Exit requested":busy?"Exit after current operation":"Exit";trayExit.Enabled=!exitRequested;
    }
    void HideToTray(){
        // Returns early when already hidden, so repeated minimize or close events do nothing.
        if(!Visible&&!ShowInTaskbar)return;
        trayIcon.Visible=true;ShowInTaskbar=false;Hide();
        // The balloon tip is shown once per session.
        if(!trayTipShown){trayTipShown=true;trayIcon.ShowBalloonTip(5000,ProductTitle,"Monitoring continues in the clock tray. Double-click to open; right-click for Open, monitoring controls and Exit.",ToolTipIcon.Info);}
    }
    void RestoreFromTray(){
        restoringFromTray=true;
        // Restores the remembered window state before Show, and Activate brings the window to the
        // front.
        try{WindowState=restoreWindowState;ShowInTaskbar=true;Show();Activate();}
        finally{restoringFromTray=false;}
    }
    /// <summary>
    /// TrayLifecycle.OnClose decides from the monitoring flag, busy, exitRequested and the close
    /// reason. Each case below either cancels the close or lets it proceed.
    /// </summary>
    void HandleWindowClosing(object? sender,FormClosingEventArgs e){
        switch(TrayLifecycle.OnClose(backgroundMonitor.Checked,busy,exitRequested,e.CloseReason))
        {
            // The close is cancelled and the window goes to the tray while monitoring continues.
            case WindowCloseAction.HideToTray:e.Cancel=true;HideToTray();break;
            case WindowCloseAction.WaitForOperation:e.Cancel=true;MessageBox.Show(this,"An operation is still running. Wait for its result before closing, or enable Background monitor to keep it in the clock tray.",ProductTitle);break;
            // The close is cancelled and the timer is stopped so no new scans start during the
            // running job.
            case WindowCloseAction.ExitAfterOperation:e.Cancel=true;monitor.Stop();break;
            // The close proceeds. Stopping the timer first keeps a tick from starting a scan
            // during shutdown.
            case WindowCloseAction.Exit:monitor.Stop();break;
        }
    }
    /// <summary>
    /// Tray Exit: stops monitoring and closes now, or defers the close until the running job ends.
    /// </summary>
    void RequestExit(){
        exitRequested=true;monitor.Stop();UpdateTrayMenu();
        // While a job runs, WorkAsync's finally block sees exitRequested and closes the form once
        // that job ends.
        if(busy){
            status.Text="Exit requested. Waiting for the current operation to finish.";Write(status.Text);
            trayIcon.ShowBalloonTip(5000,ProductTitle,"The app will exit when the current operation finishes. No further monitoring scans will start.",ToolTipIcon.Info);
            return;
        }
        // Close raises FormClosing again, where HandleWindowClosing sees exitRequested.
        Close();
    }
    /// <summary>
    /// Runs every 300000 ms (5 minutes). A tick is skipped while another job runs or an exit is
    /// pending, so ticks never queue scans.
    /// </summary>
    async void OnMonitorTick(object? sender,EventArgs e){if(!busy&&!exitRequested)await ScanAsync(background:true);}
    /// <summary>
    /// A balloon is shown only for a new error message, so a failure repeated every five minutes is
    /// announced once. AnnounceBackgroundReport resets this after a successful scan.
    /// </summary>
    void BackgroundScanFailed(string message){
        if(previousBackgroundError==message||exitRequested)return;
        previousBackgroundError=message;trayIcon.ShowBalloonTip(5000,ProductTitle,"A background operation needs attention. Open System Cleaner to review the activity details.",ToolTipIcon.Warning);
    }
    /// <summary>
    /// Announces a background scan only when its result has changed and there is something to say.
    /// </summary>
    void AnnounceBackgroundReport(ScanReport result){
        previousBackgroundError=null;
        var fingerprint=TrayLifecycle.Fingerprint(result);var hasIssues=result.Findings.Count>0||result.Warnings.Count>0;
        // The balloon needs a changed fingerprint and issues now or in the previous scan. Clean
        // followed by clean shows nothing. An unchanged set of findings shows nothing. Findings
        // followed by a clean scan shows the info balloon.
        if(fingerprint!=previousBackgroundFingerprint&&!exitRequested&&(hasIssues||previousBackgroundHadIssues))
            trayIcon.ShowBalloonTip(5000,ProductTitle,hasIssues?$"Background scan: {result.Findings.Count} finding(s), {result.Warnings.Count} coverage warning(s). Open the app to review. No repairs were made.":"The latest background scan no longer reports the previous findings or coverage warnings.",hasIssues?ToolTipIcon.Warning:ToolTipIcon.Info);
        previousBackgroundFingerprint=fingerprint;previousBackgroundHadIssues=hasIssues;
    }
    /// <summary>
    /// Builds the user-agent page, where rules are kept per browser and each change regenerates
    /// that browser's companion extension.
    /// </summary>
    void BuildUserAgentTab(){
        var page=Page("Website user agents");
        page.Controls.Add(Note("Present a custom HTTP User-Agent to selected websites in Edge, Chrome, Firefox, Opera or Brave. A locally generated companion extension is required. Choose the browser below; load it in the profile you want to use. JavaScript identity and Client Hints stay unchanged."));
        var browserRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        browserRow.Controls.Add(new Label{Text="Target browser:",AutoSize=true,Margin=new(6,15,8,6)});
        // The first browser is selected before the SelectedIndexChanged handler is attached, so no
        // refresh runs during construction. The Shown handler does the first load.
        agentBrowser.Items.AddRange(UserAgentStore.Browsers);agentBrowser.SelectedIndex=0;browserRow.Controls.Add(agentBrowser);
        browserRow.Controls.Add(ActionButton("Generate / refresh extension",()=>{GenerateAgentExtension();return Task.CompletedTask;}));
        browserRow.Controls.Add(ActionButton("Install / reload instructions",ShowAgentInstructionsAsync));
        page.Controls.Add(browserRow);

        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,AutoScroll=true};
        panel.ColumnStyles.Add(new(SizeType.Percent,100));
        for(var row=0;row<4;row++)panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent,100));panel.RowStyles.Add(new(SizeType.AutoSize));

        var webRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        webRow.Controls.Add(new Label{Text="Website:",AutoSize=true,Margin=new(6,6,12,6)});webRow.Controls.Add(agentWebsite);webRow.Controls.Add(agentSubdomains);
        panel.Controls.Add(webRow);

        var presetRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        presetRow.Controls.Add(new Label{Text="Present as:",AutoSize=true,Margin=new(6,6,8,6)});
        // Choosing a preset copies its agent string into the editable box.
        agentPreset.Items.AddRange(UserAgentStore.Presets);agentPreset.SelectedIndexChanged+=(_,_)=>agentValue.Text=((UserAgentPreset)agentPreset.SelectedItem!).Agent;
        presetRow.Controls.Add(agentPreset);presetRow.Controls.Add(new Label{Text="Example versions; edit the full agent below if needed.",AutoSize=true,Margin=new(8,6,4,4)});
        panel.Controls.Add(presetRow);
        panel.Controls.Add(agentValue);ConfigureList(agentsGrid,("Scope","Website",35),("Agent","HTTP User-Agent",65));
        var rowActions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        rowActions.Controls.Add(ActionButton("Save / update website rule",()=>{
            // Saving rewrites the rule store, reloads the grid and regenerates the extension. A
            // thrown error reaches ActionButton's message box.
            var browser=AgentBrowserName();userAgentStore.Upsert(new(){Browser=browser,Host=agentWebsite.Text,Agent=agentValue.Text,IncludeSubdomains=agentSubdomains.Checked});RefreshAgentRules();GenerateAgentExtension();return Task.CompletedTask;},true));
        // Throws when no rule row is selected, so ActionButton reports the message. Rules are
        // removed by browser and host.
        rowActions.Controls.Add(ActionButton("Remove selected rule",()=>{if(agentsGrid.CurrentRow?.DataBoundItem is not SiteUserAgent rule)throw new IOException("Select a saved website rule first.");userAgentStore.Remove(rule.Browser,rule.Host);RefreshAgentRules();GenerateAgentExtension();return Task.CompletedTask;}));
        panel.Controls.Add(rowActions);panel.Controls.Add(agentsGrid);panel.Controls.Add(agentStatus);page.Controls.Add(panel);

        // Set after the handler is attached, so the first preset's agent fills the box on startup.
        agentPreset.SelectedIndex=0;
        agentBrowser.SelectedIndexChanged+=(_,_)=>{try{RefreshAgentRules();agentStatus.Text="Showing rules for "+AgentBrowserName()+". After changes, load/reload its companion extension and reload the website. Firefox temporary installation ends at browser restart.";}catch(Exception ex){agentStatus.Text="Could not load user-agent rules: "+ex.Message;}};
        agentsGrid.SelectionChanged+=(_,_)=>{if(agentsGrid.CurrentRow?.DataBoundItem is not SiteUserAgent rule)return;
            // The preset is set before the agent text. Changing the preset fires its handler,
            // which overwrites agentValue, and the rule's own agent string then replaces that.
            agentWebsite.Text=rule.Host;agentSubdomains.Checked=rule.IncludeSubdomains;agentPreset.SelectedIndex=UserAgentStore.Presets.Length-1;agentValue.Text=rule.Agent;};
        // The first rule load waits until the form is shown. A failure only updates the status
        // label.
        Shown+=(_,_)=>{try{RefreshAgentRules();}catch(Exception ex){agentStatus.Text="Could not load user-agent rules: "+ex.Message;}};
    }
    /// <summary>
    /// Throws IOException when no browser is selected. Callers inside ActionButton then show it as
    /// a message.
    /// </summary>
    string AgentBrowserName()=>agentBrowser.SelectedItem as string??throw new IOException("Choose a target browser.");
    /// <summary>
    /// The grid shows only the selected browser's rules, sorted by host.
    /// </summary>
    void RefreshAgentRules()=>agentsGrid.DataSource=userAgentStore.Load().Where(r=>r.Browser==AgentBrowserName()).OrderBy(r=>r.Host).ToList();
    /// <summary>
    /// Regenerates the selected browser's extension files and reports the paths to reload.
    /// </summary>
    void GenerateAgentExtension(){
        var browser=AgentBrowserName();
        try{
            var reloadPaths=userAgentStore.Generate(browser);
            agentStatus.Text="Extension files generated for "+browser+". NOT automatically installed or activated. Load/reload it in your browser, then reload the website.\r\n"+reloadPaths;
            Write("User-agent extension files generated for "+browser+". Browser installation/reload is required.");
        }catch{agentStatus.Text="Extension generation failed. Saved rule changes may remain, but the browser can still be using its previously loaded rules. Retry Generate or disable the extension in the browser.";throw;}
    }
    /// <summary>
    /// Shows per-browser setup text built from the extension folder and the number of rules saved
    /// for that browser.
    /// </summary>
    Task ShowAgentInstructionsAsync(){
        var browser=AgentBrowserName();var folder=userAgentStore.ExtensionPath(browser);var count=userAgentStore.Load().Count(r=>r.Browser==browser);
        using var dialog=new Form{Text=browser+" — website user-agent setup",StartPosition=FormStartPosition.CenterParent,Size=new(760,570),MinimumSize=new(600,420),Font=Font};
        var text=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Text=UserAgentStore.Instructions(browser,folder,count)};
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true};
        var extensions=new Button{Text="Copy browser setup address",AutoSize=true};extensions.Click+=(_,_)=>Clipboard.SetText(UserAgentStore.ExtensionsPage(browser));
        var openFolder=new Button{Text="Open extension folder",AutoSize=true};openFolder.Click+=(_,_)=>{try{
            // The folder exists only after a generation, so it is checked first. Errors are shown
            // over the instructions dialog rather than the main form.
            if(!Directory.Exists(folder))throw new IOException("Choose Generate / refresh extension first.");Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});
        }catch(Exception ex){MessageBox.Show(dialog,ex.Message,ProductTitle);}};
        var close=new Button{Text="Close",AutoSize=true,DialogResult=DialogResult.Cancel};
        buttons.Controls.AddRange(new Control[]{extensions,openFolder,close});dialog.Controls.Add(text);dialog.Controls.Add(buttons);
        dialog.CancelButton=close;dialog.ShowDialog(this);return Task.CompletedTask;
    }
}
