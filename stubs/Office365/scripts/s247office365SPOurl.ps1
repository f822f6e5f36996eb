# Stand-in for s247office365SPOurl.ps1, which Office365.cs (008_GalreTix) runs through Powershell.exe: the SharePoint admin address of the tenant.
# It reads the tenant data file named by the environment variable O365_TENANT_FILE
# (sample: stubs/Office365/tenant.json).
param($userName, $password)
$tenant = Get-Content -Raw $env:O365_TENANT_FILE | ConvertFrom-Json
[Console]::Out.Write($tenant.sharepointAdminUrl)
