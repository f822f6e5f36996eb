# Stand-in for s247office365SPOreports.ps1, which Office365.cs (008_GalreTix) runs through Powershell.exe: the SharePoint sites (the rows of the
# It reads the tenant data file named by the environment variable O365_TENANT_FILE
# (sample: stubs/Office365/tenant.json).
# getSharePointSiteUsageDetail report), as [{Url, Status: Active or Inactive}].
param($userName, $password, $spoUrl)
$tenant = Get-Content -Raw $env:O365_TENANT_FILE | ConvertFrom-Json
$sites = @($tenant.reports.getSharePointSiteUsageDetail | ForEach-Object {
    [ordered]@{ Url = $_.'Site URL'; Status = $(if ($_.'Is Deleted' -eq 'True') { 'Inactive' } else { 'Active' }) } })
ConvertTo-Json -InputObject $sites -Compress -Depth 5
