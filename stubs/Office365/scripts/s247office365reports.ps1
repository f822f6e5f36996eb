# Stand-in for s247office365reports.ps1, which Office365.cs (008_GalreTix) runs through Powershell.exe: the daily usage reports: a title line on the console, then the
# It reads the tenant data file named by the environment variable O365_TENANT_FILE
# (sample: stubs/Office365/tenant.json).
# report values of the data file (dailyReport) and the licence counts of its users' enabled plans
# ({Licence: {UserLicence: [{Name: service, LCC: users}]}}) as one JSON array.
[CmdletBinding()]
param($startDate, $endDate, $userName, $password)
$tenant = Get-Content -Raw $env:O365_TENANT_FILE | ConvertFrom-Json
$plans = [ordered]@{}
foreach ($user in $tenant.users) {
    foreach ($plan in @($user.assignedPlans)) {
        if ($plan.service -and $plan.capabilityStatus -eq 'Enabled') { $plans[$plan.service] = 1 + [int]$plans[$plan.service] }
    }
}
$licences = @($plans.Keys | ForEach-Object { [ordered]@{ Name = $_; LCC = $plans[$_] } })
$report = @($tenant.dailyReport) + @(@{ Licence = [ordered]@{ UserLicence = $licences; Licences = @() } })
Write-Host "Office 365 reports from $startDate to $endDate"
ConvertTo-Json -InputObject $report -Compress -Depth 10
