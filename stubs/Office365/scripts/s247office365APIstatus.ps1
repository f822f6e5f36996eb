# Stand-in for s247office365APIstatus.ps1, which Office365.cs (008_GalreTix) runs through Powershell.exe: the state of each service feature, as
# It reads the tenant data file named by the environment variable O365_TENANT_FILE
# (sample: stubs/Office365/tenant.json).
# {"<workload>_<feature>": {SG: feature, SN: short name, SS: state code, SD: state text, MG: message}}.
param($userName, $password)
$tenant = Get-Content -Raw $env:O365_TENANT_FILE | ConvertFrom-Json
$codes = @{ ServiceOperational = 1; RestoringService = 2; ExtendedRecovery = 3; Investigating = 4
            ServiceRestored = 5; FalsePositive = 6; PIRPublished = 7 }
$status = [ordered]@{}
foreach ($workload in $tenant.services) {
    foreach ($feature in $workload.FeatureStatus) {
        $code = $codes[[string]$feature.FeatureServiceStatus]
        $status["$($workload.Id)_$($feature.FeatureDisplayName)"] = [ordered]@{ SG = $feature.FeatureDisplayName
            SN = $feature.FeatureName; SS = [int]$code; SD = $feature.FeatureServiceStatusDisplayName; MG = "" }
    }
}
ConvertTo-Json -InputObject $status -Compress -Depth 5
