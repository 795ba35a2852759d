# המשיב — Send-To and desktop shortcut: each chosen file is opened in Word, checked by the
# add-in (its COM object, ICynonix), saved, and comes back with the findings as comments.
param([Parameter(ValueFromRemainingArguments = $true)][string[]]$Files)
Add-Type -AssemblyName System.Windows.Forms

function Say($text, $icon) {
  [System.Windows.Forms.MessageBox]::Show($text, "המשיب", "OK", $icon,
    "Button1", "RightAlign, RtlReading") | Out-Null
}

if (-not $Files) { Say "בחרו קובץ Word, ולחצו עליו במקש ימני: שלח אל ← המשיב." "Information"; exit }
$word = New-Object -ComObject Word.Application
$addin = $null
try { $addin = $word.COMAddIns.Item("Cynonix.WordAddin").Object } catch { }
if ($addin -eq $null) { Say "התוסף של המשיב לא נטען ב-Word. הריצו את התיקון של ההתקנה." "Error"; $word.Quit(); exit }

foreach ($f in $Files) {
  $path = (Resolve-Path -LiteralPath $f).Path
  $doc = $word.Documents.Open($path)
  $doc.Activate()
  # no key: the saved key is used, or the sign-in asks for it
  $res = $addin.CheckQuiet([NullString]::Value)
  if ($res -eq "") {
    do { Start-Sleep -Seconds 2; $res = $addin.Result() } while ($res -eq "running")
  }
  $doc.Save()
  $doc.Close()
  $name = [System.IO.Path]::GetFileName($path)
  if ($res -like "ok *") {
    $n = ($res -split " ")[1]
    Say "$name`: הבדיקה הסתיימה, $n הערות במסמך (המחבר: «המשיב»)." "Information"
  } elseif ($res -like "said *") {
    Say "$name`: $($res.Substring(5))" "Information"
  } else {
    Say "$name`: הבדיקה לא הושלמה ($res)." "Error"
  }
}
$word.Quit()
