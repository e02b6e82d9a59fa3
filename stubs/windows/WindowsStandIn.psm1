# Stands in for the Windows cmdlets that PowerShell lacks off Windows (ScheduledTasks, CimCmdlets,
# Appx, Defender, and New-Object's COM objects), with only the members the program's scripts use.
# They read and change the machine-state JSON file named by $env:WINDOWS_STUB_STATE.

function Get-StandInState { Get-Content -Raw -LiteralPath $env:WINDOWS_STUB_STATE | ConvertFrom-Json }

function Save-StandInState($State) { ConvertTo-Json -InputObject $State -Depth 5 | Set-Content -LiteralPath $env:WINDOWS_STUB_STATE }

function Get-ScheduledTask { (Get-StandInState).ScheduledTasks }

function Get-CimInstance {
    param([Parameter(Mandatory, Position = 0)][string]$ClassName)
    # Only the service list is kept in the state.
    if ($ClassName -ne 'Win32_Service') { throw "Invalid class: $ClassName" }
    (Get-StandInState).Services
}

# A plain WScript.Shell: CreateShortcut is not reached here, as the Startup folders are empty paths
# off Windows. Every other call goes to the real cmdlet.
function New-Object {
    if ($args.Count -eq 2 -and $args[0] -eq '-ComObject' -and $args[1] -eq 'WScript.Shell') { return [pscustomobject]@{} }
    Microsoft.PowerShell.Utility\New-Object @args
}

function Get-AppxPackage { (Get-StandInState).AppxPackages }

function Remove-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Package)
    $state = Get-StandInState
    if (-not @($state.AppxPackages | Where-Object PackageFullName -eq $Package)) { Write-Error "Package was not found: $Package"; return }
    $state.AppxPackages = @($state.AppxPackages | Where-Object PackageFullName -ne $Package)
    Save-StandInState $state
}

# Defender's signature update and scan find nothing to do here.
function Update-MpSignature { }

function Start-MpScan { param([string]$ScanType) }

Export-ModuleMember -Function Get-ScheduledTask, Get-CimInstance, New-Object, Get-AppxPackage, Remove-AppxPackage, Update-MpSignature, Start-MpScan
