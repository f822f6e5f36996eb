# Stand-in for s247office365Licencereports.ps1, which Office365.cs (008_GalreTix) runs through Powershell.exe: the user and group counts: ULT licensed users,
# It reads the tenant data file named by the environment variable O365_TENANT_FILE
# (sample: stubs/Office365/tenant.json).
# ULF unlicensed users, GS security groups, GMS mail-enabled groups, GDL distribution lists.
param($userName, $password)
$tenant = Get-Content -Raw $env:O365_TENANT_FILE | ConvertFrom-Json
$licensed = @($tenant.users | Where-Object { $_.assignedLicenses }).Count
ConvertTo-Json -Compress -InputObject ([ordered]@{ ULT = $licensed; ULF = @($tenant.users).Count - $licensed
    GS = @($tenant.groups | Where-Object { $_.securityEnabled }).Count
    GMS = @($tenant.groups | Where-Object { $_.mailEnabled }).Count; GDL = 0 })
