# Stand-in for s247office365connect.ps1, which Office365.cs (008_GalreTix) runs through Powershell.exe: the sign-in to Office 365.
# It reads the tenant data file named by the environment variable O365_TENANT_FILE
# (sample: stubs/Office365/tenant.json).
# The tenant's admin user name is accepted; the password is not checked.
param($userName, $password)
$tenant = Get-Content -Raw $env:O365_TENANT_FILE | ConvertFrom-Json
if ($userName -ne $tenant.admin) {
    [Console]::Error.WriteLine("The user name or password is incorrect")
    exit 1
}
"Connected to tenant $($tenant.tenant)"
