# המשיב — the cynonix-barilan:// handler: the link ("%1") opens Bar-Ilan Responsa on this
# computer, with what the link carries.
param([string]$Link)

function Find-Responsa {
  $roots = "SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"
  foreach ($hive in "LocalMachine", "CurrentUser") {
    foreach ($view in "Registry32", "Registry64") {
      try {
        $base = [Microsoft.Win32.RegistryKey]::OpenBaseKey($hive, $view)
        $root = $base.OpenSubKey($roots)
        if ($root -eq $null) { continue }
        foreach ($sub in $root.GetSubKeyNames()) {
          $k = $root.OpenSubKey($sub)
          if ($k -eq $null) { continue }
          $ic = (("" + $k.GetValue("DisplayIcon")) -replace ',\d+$', '').Trim('"')
          if ($ic -like "*RESPONSA.exe" -and (Test-Path -LiteralPath $ic)) { return $ic }
          $loc = "" + $k.GetValue("InstallLocation")
          $dn = "" + $k.GetValue("DisplayName")
          if ($dn -like "Responsa*" -and $loc -ne "" -and (Test-Path -LiteralPath (Join-Path $loc "RESPONSA.exe"))) {
            return (Join-Path $loc "RESPONSA.exe")
          }
        }
      } catch { }
    }
  }
  return $null
}

$exe = Find-Responsa
if ($exe -eq $null) {
  Add-Type -AssemblyName System.Windows.Forms
  [System.Windows.Forms.MessageBox]::Show("פרויקט השו""ת של בר אילן לא נמצא במחשב.", "המשיב") | Out-Null
  exit 1
}
$arg = [Uri]::UnescapeDataString(($Link -replace '^cynonix-barilan:/*', '')).TrimEnd('/')
if ($arg -ne "") { Start-Process -FilePath $exe -ArgumentList "`"$arg`"" -WorkingDirectory (Split-Path $exe) }
else { Start-Process -FilePath $exe -WorkingDirectory (Split-Path $exe) }
