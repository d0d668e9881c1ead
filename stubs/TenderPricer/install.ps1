# Stand-in for the installer of Tender Pricer, an Excel add-in of its own: it copies the placeholder
# TenderPricer.xlam beside it into the user's Microsoft/AddIns folder, where Excel and LorraVel AI
# look for it, and exits 0.
param([switch]$Quiet)
$addins = Join-Path ([Environment]::GetFolderPath('ApplicationData', 'DoNotVerify')) 'Microsoft/AddIns'
New-Item -ItemType Directory -Force -Path $addins | Out-Null
Copy-Item -Path (Join-Path $PSScriptRoot 'TenderPricer.xlam') -Destination $addins -Force
exit 0
