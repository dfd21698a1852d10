# Installs what the application folder beside this script needs, printing each step as it goes.
# With -Name1 it first writes personalization.json with both profiles and the city; a second
# profile left empty is called "Profil Zwei". -Hintergrund records that reminders also run while
# the window is closed. On this machine the programs are stand-ins: this machine's python3 stands
# behind laufzeit/python/Scripts/python.exe, and laufzeit/programme.json points "codex" at the
# sign-in stand-in stubs/codex; Desktop/JARVIS.exe is the JARVIS stand-in. A program that is
# already there is only checked. Any failing step ends the script with exit code 1.
param([switch]$Grafisch, [string]$Name1, [string]$Ort, [string]$Name2, [switch]$Hintergrund)

$ErrorActionPreference = 'Stop'
$root = $PSScriptRoot
try {
    if ($Name1) {
        if (-not $Name2) { $Name2 = 'Profil Zwei' }
        Write-Output "Profile werden angelegt: $Name1 und $Name2, Wetter für $Ort."
        @{ profile = @($Name1, $Name2); ort = $Ort } | ConvertTo-Json | Set-Content (Join-Path $root 'personalization.json') -Encoding utf8
    }
    $runtime = New-Item -ItemType Directory -Force (Join-Path $root 'laufzeit')
    if ($Hintergrund) {
        Write-Output 'Erinnerungen bei geschlossenem Fenster werden aktiviert.'
        @{ hintergrund = $true } | ConvertTo-Json | Set-Content (Join-Path $runtime 'erinnerungen.json') -Encoding utf8
    }

    $python = Join-Path $runtime 'python/Scripts/python.exe'
    if (Test-Path $python) { Write-Output 'Python ist vorhanden.' }
    else {
        Write-Output 'Python wird installiert.'
        $target = & python3 -c 'import sys; print(sys.executable)'
        if ($LASTEXITCODE -ne 0) { throw 'python3 wurde nicht gefunden.' }
        New-Item -ItemType Directory -Force (Split-Path $python) | Out-Null
        New-Item -ItemType SymbolicLink -Path $python -Target $target | Out-Null
    }

    $programs = Join-Path $runtime 'programme.json'
    if (Test-Path $programs) { Write-Output 'Die Anmeldung ist vorhanden.' }
    else {
        Write-Output 'Die Anmeldung wird installiert.'
        @{ codex = (Join-Path $root 'stubs/codex') } | ConvertTo-Json | Set-Content $programs -Encoding utf8
    }

    $jarvis = Join-Path $root 'Desktop/JARVIS.exe'
    if (Test-Path $jarvis) { Write-Output 'JARVIS ist vorhanden.' }
    else {
        Write-Output 'JARVIS wird auf den Desktop gelegt.'
        New-Item -ItemType Directory -Force (Split-Path $jarvis) | Out-Null
        Copy-Item (Join-Path $root 'JARVIS.exe') $jarvis
    }

    [IO.Directory]::CreateDirectory((Join-Path $root 'Wissen')) | Out-Null
    Write-Output 'Wissensordner bereit. Einrichtung abgeschlossen.'
}
catch {
    [Console]::Error.WriteLine("Fehler: $($_.Exception.Message)")
    exit 1
}
