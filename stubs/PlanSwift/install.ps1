# Stand-in for the installer of LorraVel for PlanSwift, which adds it to PlanSwift. PlanSwift is not
# on this computer, so it only logs that and exits 2, which the setup reads as "PlanSwift absent".
param([switch]$Quiet)
$dir = Join-Path $env:LOCALAPPDATA 'LorraVel/planswift'
New-Item -ItemType Directory -Force -Path $dir | Out-Null
Add-Content -Path (Join-Path $dir 'install.log') -Value "$(Get-Date -Format s)  PlanSwift is not on this computer: LorraVel for PlanSwift was not added."
exit 2
