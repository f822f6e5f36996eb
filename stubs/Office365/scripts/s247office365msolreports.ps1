# Stand-in for s247office365msolreports.ps1, which Office365.cs (008_GalreTix) runs through Powershell.exe: the tenant's domains, as [{Name, Status: 1 verified, 0 not}].
# It reads the tenant data file named by the environment variable O365_TENANT_FILE
# (sample: stubs/Office365/tenant.json).
param($userName, $password)
$tenant = Get-Content -Raw $env:O365_TENANT_FILE | ConvertFrom-Json
$domains = @($tenant.domains | ForEach-Object { [ordered]@{ Name = $_.id; Status = $(if ($_.isVerified) { 1 } else { 0 }) } })
ConvertTo-Json -InputObject $domains -Compress -Depth 5
