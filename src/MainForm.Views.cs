/*
 * Creates the shared action buttons and tab pages, and builds the scan, protection, blocked-sites
 * and undo tabs. It also holds the domain-list, backup-list and activity-log helpers. ActionButton
 * registers every button in actions so WorkAsync can disable them all while a job runs, and it
 * turns any exception into a log line and a message box. Page gives each tab a three-row layout
 * whose labels rewrap when the tab is resized. Rule and backup changes are saved first and
 * reflected in the lists afterward.
 */
using System.Diagnostics;

namespace SystemCleaner;

public sealed partial class MainForm {
    /// <summary>
    /// Button factory for all tab actions. The primary flag only changes colors.
    /// </summary>
    Button ActionButton(string text,Func<Task> action,bool primary=false){
        var button=new Button{Text=text,AutoSize=true,Padding=new(12,7,12,7),Margin=new(5)};button.FlatStyle=FlatStyle.Flat;
        button.BackColor=primary?Color.FromArgb(30,98,190):Color.FromArgb(242,246,251);
        button.ForeColor=primary?Color.White:Color.FromArgb(25,43,65);button.Cursor=Cursors.Hand;button.FlatAppearance.BorderColor=Color.FromArgb(212,222,234);
        // The async lambda catches exceptions from the action, so a thrown validation error
        // becomes a log line and a warning box instead of an unhandled exception.
        button.Click+=async(_,_)=>{try{await action();}catch(Exception ex){Write(ex.Message);MessageBox.Show(this,ex.Message,ProductTitle,MessageBoxButtons.OK,MessageBoxIcon.Warning);}};
        // Registered in actions so WorkAsync can disable every action button while a job runs.
        actions.Add(button);return button;}
    TableLayoutPanel Page(string name){var page=new TabPage(name){Padding=new(12),BackColor=Color.White};tabs.TabPages.Add(page);
        var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};table.ColumnStyles.Add(new(SizeType.Percent,100));
        table.RowStyles.Add(new(SizeType.AutoSize));table.RowStyles.Add(new(SizeType.AutoSize));table.RowStyles.Add(new(SizeType.Percent,100));
        // Caps each label's width to the table width minus 16, with a floor of 300, so Notes wrap
        // instead of overflowing. A 900-pixel table gives labels at most 884 pixels.
        table.SizeChanged+=(_,_)=>{foreach(var label in table.Controls.OfType<Label>())label.MaximumSize=new(Math.Max(300,table.ClientSize.Width-16),0);};
        page.Controls.Add(table);return table;
    }
    void BuildScanTab(){
        var page=Page("Scan & clean");
        page.Controls.Add(Note("Only rows with a checkbox can be repaired. Review-only rows show a dash: select the row and choose Review finding for full evidence and next steps. Repairs have undo backups."));
        var actionsRow=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};
        actionsRow.Controls.Add(ActionButton("Scan this PC",()=>ScanAsync(),true));
        repairSelectedButton=ActionButton("Repair selected (0)",RepairAsync);repairSelectedButton.Enabled=false;actionsRow.Controls.Add(repairSelectedButton);
        reviewFindingButton=ActionButton("Review finding",()=>{ShowFindingDetails();return Task.CompletedTask;});reviewFindingButton.Enabled=false;
        actionsRow.Controls.Add(reviewFindingButton);
        actionsRow.Controls.Add(ActionButton("Export report",ExportAsync));actionsRow.Controls.Add(backgroundMonitor);
        page.Controls.Add(actionsRow);
        // The grid is not set read-only as a whole. Only the text columns are, so the Select
        // checkbox stays editable.
        grid.Dock=DockStyle.Fill;grid.AutoGenerateColumns=false;grid.DataSource=findings;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.FixedSingle;
        grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
        grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        // The checkbox column binds to Finding.Selected, which RepairAsync reads.
        grid.Columns.Add(new DataGridViewCheckBoxColumn{DataPropertyName="Selected",HeaderText="Select",Width=55});
        // The five text columns' weights add up to 100, so each number is that column's percentage
        // of the fill space.
        foreach(var(p,h,w)in new[]{("Category","Location type",12),("Source","Matched by",13),("Location","Location",23),("Evidence","Evidence",28),("Action","Available action",24)})grid.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=p,HeaderText=h,ReadOnly=true,AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=w});
        page.Controls.Add(grid);
        // Scan grid events are wired only after the columns exist, because the handlers address
        // the Select column by index 0.
        ConfigureScanReview();
    }
    void BuildProtectionTab(){
        var page=Page("Protection");
        page.Controls.Add(Note("Help stop unwanted sites from returning. Apply your blocked-sites list to supported browsers, or run Microsoft Defender to check for malware. Restart your browsers after applying protection."));
        var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};buttons.Controls.Add(ActionButton("Apply domain protection",ProtectAsync,true));
        buttons.Controls.Add(ActionButton("Reverse domain protection...",ReverseProtectionAsync));
        buttons.Controls.Add(ActionButton("Defender quick scan",DefenderAsync));
        buttons.Controls.Add(ActionButton("Open Windows Security",()=>{Process.Start(new ProcessStartInfo("windowsdefender:"){UseShellExecute=true});return Task.CompletedTask;}));page.Controls.Add(buttons);
        var text=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Text=
            "REVERSING A BLOCK\r\n\r\n"+
            "Choose Reverse domain protection, select the sites to unblock, then choose Unblock selected sites. Restart your browsers. This removes only app-recorded additions and preserves newer settings. Remove the site from Blocked sites before applying protection again, or it will be blocked again.\r\n\r\n"+
            "AFTER APPLYING PROTECTION\r\n\r\n"+
            "Restart your browser and open edge://policy, chrome://policy or brave://policy. Use Reload policies. Confirm URLBlocklist and NotificationsBlockedForUrls are accepted. An existing allowlist or organization policy can override blocking; ask your administrator if the settings are ignored.\r\n\r\n"+
            "If pop-ups return, review browser extensions and notification permissions. Browser sync or another installed program may restore settings. Remove unwanted extensions on other synced devices as well. Firefox users should revoke these sites in Settings > Privacy & Security > Permissions > Notifications.\r\n\r\n"+
            "Run Microsoft Defender for broader malware detection. The quick-scan action updates signatures first, then requests a quick scan. It may require elevation or be unavailable when another antivirus is active. Full and offline scans are available through Windows Security.\r\n\r\n"+
            "This tool detects references to known domains. A scan with no matching references does not certify that a PC is malware-free. Protection remains in the browser policies when this app exits. Enable Background monitor on Scan & clean to continue periodic scans in the clock tray. Right-click the tray icon and choose Exit to stop the app."};
        page.Controls.Add(text);
    }
    void BuildRulesTab(){
        var page=Page("Blocked sites");
        page.Controls.Add(Note("Add unwanted domains, such as example.com. Then scan again and apply protection. Removing a site here stops future matching; use Reverse domain protection on Protection to unblock a site already blocked."));
        var controls=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};
        var input=new TextBox{Width=300,PlaceholderText="example.com",Margin=new(5,12,5,5)};controls.Controls.Add(input);
        // A new Rules object is saved before it replaces the current one, so a failed save leaves
        // the in-memory rules unchanged. Distinct drops a duplicate domain. Setting rulesAvailable
        // lets scans start even after a failed rules load.
        controls.Controls.Add(ActionButton("Add domain",()=>{try{var domain=Rules.Normalize(input.Text);var next=new Rules{Domains=rules.Domains.Append(domain).Distinct().ToList()};next.Save();rules=next;rulesAvailable=true;RefreshDomains();input.Clear();Write("Domain rule added: "+domain);}catch(Exception e){Write(e.Message);}return Task.CompletedTask;}));
        // Removing a rule only stops future matching. Policy entries already written stay until
        // undone.
        controls.Controls.Add(ActionButton("Remove selected rule",()=>{if(domainList.SelectedItem is string domain){try{var next=new Rules{Domains=rules.Domains.Where(d=>d!=domain).ToList()};next.Save();rules=next;RefreshDomains();Write("Rule removed. Existing policy entries remain until undone.");}catch(Exception e){Write(e.Message);}}return Task.CompletedTask;}));
        page.Controls.Add(controls);page.Controls.Add(domainList);
    }
    void BuildRecoveryTab(){
        var page=Page("Undo changes");
        page.Controls.Add(Note("Restore a browser repair or remove a protection entry. Newer settings are preserved. Program uninstallations and Windows feature changes are not included in these backups."));
        var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};buttons.Controls.Add(ActionButton("Refresh backups",()=>{RefreshBackups();return Task.CompletedTask;}));
        // Each change is confirmed, restored on the worker thread, and then the list is refreshed
        // so restored entries disappear.
        buttons.Controls.Add(ActionButton("Undo selected change",async()=>{if(backupList.SelectedItem is not JournalEntry entry)return;if(MessageBox.Show($"Restore this change?\n\n{entry.Target}\n{entry.Name}\n\nBrowser settings require the browser to be closed.","Undo change",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;await WorkAsync(()=>{journal.Restore(entry);return"Restored: "+entry.Target;},false);RefreshBackups();},false));
        // The Format handler replaces the DisplayMember text with time, kind, target and name for
        // each journal entry.
        page.Controls.Add(buttons);page.Controls.Add(backupList);backupList.Format+=(_,e)=>{if(e.ListItem is JournalEntry entry)e.Value=$"{entry.Time:g} | {entry.Kind} | {entry.Target} {entry.Name}";};
        backupList.FormattingEnabled=true;
    }
    void RefreshDomains(){domainList.Items.Clear();domainList.Items.AddRange(rules.Domains.Cast<object>().ToArray());}
    /// <summary>
    /// Lists only entries not yet restored. A listing failure is logged and leaves the current list
    /// in place.
    /// </summary>
    void RefreshBackups(){try{backupList.DataSource=journal.Entries().Where(e=>!e.Restored).ToList();}catch(Exception ex){Write("Backup listing failed: "+ex.Message);}}
    /// <summary>
    /// Keeps the activity log to about 100000 characters. A single line longer than that keeps only
    /// its last 100000 characters. When appending would pass the limit, text is deleted from the
    /// start so that about 80000 remain after the append. With 95000 logged and a 10000-character
    /// line, 25000 are removed, leaving 70000, and the append brings the total to 80000.
    /// </summary>
    void Write(string text){var line=$"[{DateTime.Now:T}] {text}{Environment.NewLine}";if(line.Length>100_000)line=line[^100_000..];if(log.TextLength+line.Length>100_000){log.Select(0,Math.Min(log.TextLength,log.TextLength+line.Length-80_000));log.SelectedText="";}log.AppendText(line);}
}
