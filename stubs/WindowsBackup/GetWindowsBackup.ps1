# Stand-in for the agent's GetWindowsBackup.ps1, which reads Windows Backup (wbadmin) here missing.
# Prints the one JSON object WinBackup reads: DISKS, this machine's file system drives (total and
# free bytes), and VERSIONS, the backup versions, none as no backup tool runs here.
# Arguments: "<TRUE|FALSE agent just installed>" <timeout seconds>
param([string]$isAgentInstalledStart = "FALSE", [int]$timeout = 120)

$disks = @{}
foreach ($drive in Get-PSDrive -PSProvider FileSystem) {
    $disks[$drive.Root] = @{ "Name" = $drive.Name; "TS" = ($drive.Used + $drive.Free); "FS" = $drive.Free }
}
@{ "DISKS" = $disks; "VERSIONS" = @() } | ConvertTo-Json -Compress -Depth 4
