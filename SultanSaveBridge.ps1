# Sultan Save Bridge graphical interface. The launcher starts it with Windows PowerShell 5.1,
# -STA, in the runtime folder.
Import-Module (Join-Path $PSScriptRoot 'SultanSaveBridge.Core.psm1')
Add-Type -AssemblyName System.Windows.Forms

$form = New-Object System.Windows.Forms.Form
$form.Text = 'Sultan Save Bridge ' + (Get-SultanSaveBridgeVersion)
[System.Windows.Forms.Application]::Run($form)
