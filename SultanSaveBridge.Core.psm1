# Sultan Save Bridge core module, imported by SultanSaveBridge.ps1.

function Get-SultanSaveBridgeVersion {
    # VERSION stands beside this module in the runtime folder.
    (Get-Content -LiteralPath (Join-Path $PSScriptRoot 'VERSION') -Raw).Trim()
}

Export-ModuleMember -Function Get-SultanSaveBridgeVersion
