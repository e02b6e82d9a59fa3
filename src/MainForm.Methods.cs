/*
 * Holds the form's shared workflow: first-show loading, the single-job runner WorkAsync, and the
 * scan, repair, protection, Defender and export actions built on it, plus small grid and layout
 * helpers. Long actions run inside WorkAsync, which blocks reentry through the busy flag and
 * returns no value. Callers therefore capture results in closures and treat a still-null variable
 * as a failure or a skipped run. Repairs re-check each finding against the file or the rules
 * before changing anything and write through the journal. Scans refill the findings list that the
 * scan grid is bound to.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SystemCleaner;

public sealed partial class MainForm {
    /// <summary>
    /// Runs once when the form is first shown. Monitoring preferences load last, so a restored
    /// monitor starts only after rules have been tried.
    /// </summary>
    void OnFirstShown(object? sender,EventArgs e){
        LoadThreatFeedSettings();
        try{rules=Rules.Load();rulesAvailable=true;RefreshDomains();Write("Rules loaded. No changes are made until you choose an action.");}
        catch(Exception ex){Write("Cannot load rules: "+ex.Message);status.Text="Blocked sites could not load. Other tools are still available; see activity details.";}
        LoadMonitorPreferences();
    }
    /// <summary>
    /// Runs one job at a time on a thread-pool thread. The delegate's string result is logged, and
    /// its first line becomes the status text.
    /// </summary>
    async Task WorkAsync(Func<string> work,bool background=false){
        if(busy||exitRequested)return;
        // Every button created by ActionButton is disabled for the duration, so no second job can
        // start from the UI.
        busy=true;actions.ForEach(b=>b.Enabled=false);UseWaitCursor=true;UpdateTrayMenu();
        try{var result=await Task.Run(work);Write(result);status.Text=result.Split('\n')[0];}
        catch(Exception e){Write("Action failed: "+e.Message);status.Text="This action needs attention. See activity details.";
        // Background or hidden-window failures become balloon tips through BackgroundScanFailed.
        // Visible failures get a message box unless an exit is pending.
        if(background||!Visible)BackgroundScanFailed(e.Message);else if(!exitRequested)MessageBox.Show(this,e.Message,"Action needs attention",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally{busy=false;actions.ForEach(b=>b.Enabled=true);UseWaitCursor=false;UpdateManagementActions();UpdateScanActions();UpdateTrayMenu();if(exitRequested&&!IsDisposed)BeginInvoke(new Action(Close));}
    }
    /// <summary>
    /// Scans with the current rules and, if enabled, the cached URLhaus snapshot, then replaces the
    /// findings shown in the grid.
    /// </summary>
    async Task ScanAsync(bool background=false){
        if(busy||exitRequested)return;
        if(!rulesAvailable){
            var message="Blocked sites could not load. Fix rules.json and restart, or add your domains on Blocked sites before scanning.";
            if(background){Write(message);BackgroundScanFailed(message);}else MessageBox.Show(this,message,ProductTitle);return;
        }
        ScanReport? result=null;status.Text="Inspecting browser profiles and Windows startup locations...";
        // The checkbox is read on the UI thread because the worker lambda must not touch controls.
        var useFeed=feedEnabled.Checked;
        await WorkAsync(()=>{
            ThreatFeedSnapshot? feed=null;string? warning=null;
            if(useFeed){
                try{
                    feed=feedStore.LoadSnapshot();
                    // A missing or unreadable cache does not stop the scan. It is passed to the
                    // scanner as a warning.
                    if(feed==null)warning="URLhaus is enabled but no cache is available. Download or import a list on Threat intelligence.";
                }catch(Exception){warning="URLhaus cache could not be read. Download or import a valid copy on Threat intelligence.";}
            }
            result=new Scanner().Scan(rules,feed,warning);
            return$"Scan finished: {result.Findings.Count} finding(s), {result.Warnings.Count} warning(s).";},background);
        // result is still null when WorkAsync skipped or the scan threw.
        if(result==null){status.Text="Scan failed. See details below.";return;}
        // Clearing and refilling the bound BindingList updates the grid in place. report keeps the
        // full result for export.
        report=result;findings.Clear();foreach(var finding in result.Findings)findings.Add(finding);
        foreach(var item in result.Coverage)Write(item);foreach(var warning in result.Warnings)Write("INCOMPLETE: "+warning);
        var repairable=result.Findings.Count(f=>f.Repairable);
        status.Text=$"{result.Findings.Count} finding(s): {repairable} repairable, {result.Findings.Count-repairable} review only | {result.Warnings.Count} coverage warning(s) | {result.Time:t}. Not a malware-free verdict.";
        UpdateScanActions();
        if(background)AnnounceBackgroundReport(result);
    }
    /// <summary>
    /// Applies the selected repairs one at a time, rechecking each against the current state, then
    /// rescans.
    /// </summary>
    async Task RepairAsync(){
        // Commits a checkbox edit still in progress so its Selected value is counted.
        grid.EndEdit();
        var selected=findings.Where(f=>f.Selected&&f.Repairable).ToList();if(selected.Count==0){Write("No repairable items selected. Select a review-only row and choose Review finding to see its evidence and next steps.");return;}
        if(MessageBox.Show(this,$"Apply {selected.Count} selected repair(s)?\n\nMatching browser site permissions / startup URLs will be removed, and selected current-user startup values will be removed. Backups are saved first. Close affected browsers before proceeding.","Review selected repairs",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
        await WorkAsync(()=>{var lines=new List<string>();
            foreach(var finding in selected){try{if(finding.Kind=="preferences"){
                // The file's hash must still equal the one recorded at scan time. Any later edit
                // to the settings file refuses the repair.
                var bytes=File.ReadAllBytes(finding.Target);if(Journal.Hash(bytes)!=finding.Expected)throw new IOException("Settings changed since scan; rescan required.");
                var root=JsonNode.Parse(bytes)!.AsObject();
                // Cleaning is re-run with the current rules. If nothing would be removed now, the
                // finding is stale and is refused.
                if(BrowserCleaner.Clean(root,rules).Count==0)throw new IOException("No longer matches current rules; rescan required.");
                // The cleaned JSON is written through the journal, which receives the expected
                // hash and keeps the backup used by Undo changes.
                journal.ReplaceFile(finding.Target,finding.Expected,System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(Rules.Json)),finding.Process);
            }else{if(!rules.MatchesText(finding.Expected))throw new IOException("This finding no longer matches current rules; rescan required.");journal.RemoveRun(finding);}lines.Add("Repaired: "+finding.Location);}catch(Exception e){lines.Add("Not repaired: "+finding.Location+" - "+e.Message);}}
            // Rescans after the job so the grid drops repaired rows. WorkAsync has already cleared
            // busy, so ScanAsync can start.
            return string.Join(Environment.NewLine,lines);},false);RefreshBackups();await ScanAsync();
    }
    /// <summary>
    /// Writes navigation and notification block policies for every rule domain in every browser
    /// listed by BrowserCleaner.
    /// </summary>
    async Task ProtectAsync(){
        if(!rulesAvailable){MessageBox.Show(this,"Load or add blocked sites before applying protection.",ProductTitle);return;}
        if(rules.Domains.Count==0){Write("Add at least one domain rule first.");return;}
        if(MessageBox.Show(this,"Add browser navigation and notification blocks for:\n\n"+string.Join("\n",rules.Domains)+"\n\nApplies to the current Windows user in Edge, Chrome and Brave. Restart browsers afterward and verify policies. Each addition can be undone.","Apply domain protection",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
        await WorkAsync(()=>{var count=0;var failures=new List<string>();
            // Each browser gets two entries per domain. URLBlocklist takes the bare domain and
            // NotificationsBlockedForUrls takes the "[*.]" pattern, so 2 domains make 4 attempts
            // per browser. count includes only additions AddPolicy reports as made.
            foreach(var (browser,_,_,policy) in BrowserCleaner.Browsers)foreach(var domain in rules.Domains)foreach(var value in new[]{"URLBlocklist","NotificationsBlockedForUrls"}){try{if(journal.AddPolicy($"{policy}\\{value}",value=="URLBlocklist"?domain:"[*.]"+domain))count++;}catch(Exception e){failures.Add($"{browser}/{value}/{domain}: {e.Message}");}}
            return $"{count} policy entry/entries added; {failures.Count} failure(s). Restart browsers and verify their policy pages; writes alone do not prove enforcement.\n"+string.Join("\n",failures);},false);RefreshBackups();
    }
    /// <summary>
    /// The PowerShell script sets ErrorActionPreference to Stop, so a failing signature update
    /// stops the script before the scan starts.
    /// </summary>
    async Task DefenderAsync()=>await WorkAsync(()=>WindowsCommand.Run("$ErrorActionPreference='Stop'; Update-MpSignature; Start-MpScan -ScanType QuickScan; 'Defender quick scan command completed. Review Protection history in Windows Security for detections and remediation.'",1800000),false);
    /// <summary>
    /// Needs a completed scan. Writing is synchronous and failures are only logged.
    /// </summary>
    Task ExportAsync(){if(report==null){Write("Scan before exporting a report.");return Task.CompletedTask;}
        using var dialog=new SaveFileDialog{Filter="JSON report|*.json",FileName="SystemCleaner-report.json"};
        if(dialog.ShowDialog(this)==DialogResult.OK){try{File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(report,Rules.Json));Write("Report exported. It contains local paths and startup commands; review before sharing.");}catch(Exception e){Write("Export failed: "+e.Message);}}return Task.CompletedTask;}
    static TextBox DetailsBox()=>new(){Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BackColor=Color.FromArgb(245,248,252),BorderStyle=BorderStyle.FixedSingle};
    /// <summary>
    /// Sets up a read-only single-row-select grid whose columns bind to the named properties.
    /// Widths are relative FillWeight shares.
    /// </summary>
    static void ConfigureList(DataGridView table,params (string Property,string Header,int Width)[] columns){
        table.Dock=DockStyle.Fill;table.AutoGenerateColumns=false;table.ReadOnly=true;table.AllowUserToAddRows=false;
        table.AllowUserToDeleteRows=false;table.RowHeadersVisible=false;table.MultiSelect=false;table.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        foreach(var (property,header,width) in columns)table.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=property,HeaderText=header,AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=width});
    }
    /// <summary>
    /// Three rows: the count label at its natural height, the grid filling the remaining space, and
    /// a details box fixed at 125 pixels.
    /// </summary>
    static TableLayoutPanel ListArea(Label count,DataGridView grid,TextBox details){
        var area=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1};area.ColumnStyles.Add(new(SizeType.Percent,100));
        area.RowStyles.Add(new(SizeType.AutoSize));area.RowStyles.Add(new(SizeType.Percent,100));area.RowStyles.Add(new(SizeType.Absolute,125));
        area.Controls.Add(count);area.Controls.Add(grid);area.Controls.Add(details);return area;
    }
}
