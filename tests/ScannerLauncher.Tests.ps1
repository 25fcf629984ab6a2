# End-to-end tests of the launcher, run as a user would: the built exe under Mono on the X display
# (run this under xvfb-run), its message box found by title and answered with Return by xdotool.
# Scans run through stubs/powershell.exe on a machine description that the test writes.
# Prints "N passed, N failed" last and exits non-zero on any failure.
$root = Split-Path $PSScriptRoot
$script:passed = 0; $script:failed = 0

function Test($Name, [scriptblock]$Body) {
    $script:problems = @()
    try { & $Body } catch { $script:problems += "$_" }
    if ($script:problems) { $script:failed++; Write-Host "FAIL $Name`n  $($script:problems -join "`n  ")" }
    else { $script:passed++; Write-Host "ok   $Name" }
}

function Check($What, $Expected, $Actual) {
    if ("$Actual" -cne "$Expected") { $script:problems += "${What}: expected '$Expected', got '$Actual'" }
}

# Copies the exe to a new folder and runs it there with TMPDIR set to an empty folder, stubs/ first
# on PATH (none but /usr/bin:/bin with -NoPowerShell) and STUB_MACHINE at $Machine if given; the
# clipboard is emptied first. Answers the box and returns its title, the folders and the clipboard.
function Invoke-Launcher($Machine, [string[]]$DotEnv, [switch]$NoPowerShell) {
    $dir = New-Item -ItemType Directory (Join-Path ([IO.Path]::GetTempPath()) (New-Guid))
    $tmp = New-Item -ItemType Directory (Join-Path $dir 'tmp')
    Copy-Item "$root/bin/Debug/net48/ScannerLauncher.exe" $dir
    if ($DotEnv) { Set-Content (Join-Path $dir '.env') $DotEnv }
    $saved = @{ PATH = $env:PATH; TMPDIR = $env:TMPDIR; STUB_MACHINE = $env:STUB_MACHINE }
    $env:PATH = if ($NoPowerShell) { '/usr/bin:/bin' } else { "$root/stubs:$env:PATH" }
    $env:TMPDIR = "$tmp"
    if ($Machine) {
        $env:STUB_MACHINE = Join-Path $dir 'machine.json'
        ConvertTo-Json $Machine -Depth 5 | Set-Content $env:STUB_MACHINE
    }
    Set-Clipboard -Value ""
    try { $p = Start-Process mono (Join-Path $dir 'ScannerLauncher.exe') -PassThru }
    finally { foreach ($k in $saved.Keys) { Set-Item "env:$k" $saved[$k] } }
    $window = timeout 120 xdotool search --sync --name '^PC Up Check' | Select-Object -First 1
    $title = if ($window) { xdotool getwindowname $window }
    for ($i = 0; $window -and $i -lt 30 -and -not $p.WaitForExit(1000); $i++) { xdotool key --window $window Return 2>$null }
    $ended = $p.WaitForExit(1000)
    if (-not $ended) { $p.Kill() }
    [pscustomobject]@{ Title = $title; Ended = $ended; Dir = "$dir"; Tmp = "$tmp"; Clipboard = (xclip -o -selection clipboard 2>$null) -join "`n" }
}

# Whether the spec's Disk is a JSON array, then its one disk's fields.
function Format-Disk($Run) {
    $d = ($Run.Clipboard | ConvertFrom-Json).Disk
    "$($Run.Clipboard -match '"Disk": \[') $($d.Model) $($d.SizeGB) $($d.Health) $($d.BusType)"
}

Test 'scan and report: the completion box, the temp script gone, an empty key without .env' {
    $r = Invoke-Launcher
    Check 'title' 'PC Up Check - Analysis Complete' $r.Title
    Check 'ended after OK' $true $r.Ended
    Check 'temp script left' $false (Test-Path (Join-Path $r.Tmp 'pcupcheck_scan.ps1'))
    Check 'config.js' "const CONFIG = { GeminiKey: '' };" (Get-Content -Raw (Join-Path $r.Dir 'config.js'))
}

Test 'spec on the clipboard: every field from a full PC' {
    $installed = (Get-Date).AddDays(-912)
    $r = Invoke-Launcher @{
        Win32_Processor = @(@{ Name = '  AMD Ryzen 7 7700X 8-Core Processor  '; NumberOfCores = 8; NumberOfLogicalProcessors = 16 })
        Win32_PhysicalMemory = @(@{ Capacity = 17179869184; SMBIOSMemoryType = 34; Speed = 6000 }, @{ Capacity = 17179869184; SMBIOSMemoryType = 34; Speed = 6000 })
        Win32_PhysicalMemoryArray = @(@{ MemoryDevices = 4 })
        Win32_VideoController = @(@{ Name = 'AMD Radeon RX 7600'; AdapterRAM = 4293918720; DriverVersion = '31.0.24027.1012'; CurrentHorizontalResolution = 3440; CurrentVerticalResolution = 1440; CurrentRefreshRate = 165 })
        Win32_BaseBoard = @(@{ Manufacturer = 'Micro-Star International Co., Ltd.'; Product = 'PRO B650M-A' })
        Win32_OperatingSystem = @(@{ Caption = 'Microsoft Windows 11 Home'; InstallDate = $installed.ToString('s') })
        Win32_ComputerSystem = @(@{ Manufacturer = 'Micro-Star'; Model = 'MS-7D77'; TotalPhysicalMemory = 33000000000 })
        Win32_BIOS = @(@{ ReleaseDate = '2022-09-30T00:00:00' })
        Win32_Battery = @(@{ DesignCapacity = 50000; FullChargeCapacity = 42000 })
        Win32_DiskDrive = @(@{ Model = 'WD_BLACK SN770 2TB'; Size = 2000398934016; InterfaceType = 'SCSI' })
        Win32_StartupCommand = @(@{ Command = 'a.exe' }, @{ Command = 'b.exe' }, @{ Command = 'c.exe' })
        Registry = @{ 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000' = @{ 'HardwareInformation.MemorySize' = 8589934592 } }
    }
    $s = $r.Clipboard | ConvertFrom-Json
    Check 'ScanTime' $true ($s.ScanTime -match '^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$')
    Check 'CPU' 'AMD Ryzen 7 7700X 8-Core Processor 8 16' "$($s.CPU.Model) $($s.CPU.Cores) $($s.CPU.Threads)"
    Check 'RAM' '32 DDR5 6000 2 4' "$($s.RAM.TotalGB) $($s.RAM.Type) $($s.RAM.Speed) $($s.RAM.SlotsUsed) $($s.RAM.TotalSlots)"
    Check 'GPU' 'AMD Radeon RX 7600 8 31.0.24027.1012' "$($s.GPU.Model) $($s.GPU.VRAM_GB) $($s.GPU.DriverVersion)"
    Check 'Disk' 'True WD_BLACK SN770 2TB 1863 OK SCSI' (Format-Disk $r)
    Check 'Motherboard' 'Micro-Star International Co., Ltd. PRO B650M-A' "$($s.Motherboard.Manufacturer) $($s.Motherboard.Model)"
    Check 'System' 'Micro-Star MS-7D77' "$($s.System.Manufacturer) $($s.System.Model)"
    Check 'Maintenance' "84% 2.5 $($installed.ToString('yyyy-MM-dd')) 2022-09-30" "$($s.Maintenance.BatteryHealth) $($s.Maintenance.SystemAgeYears) $($s.Maintenance.OSInstallDate) $($s.Maintenance.HardwareDate)"
    Check 'Display' '3440 1440 165' "$($s.Display.Width) $($s.Display.Height) $($s.Display.RefreshRate)"
    Check 'Software' 'Microsoft Windows 11 Home 3' "$($s.Software.OS) $($s.Software.StartupCount)"
    Check 'TopProcesses' 5 @($s.Software.TopProcesses | Where-Object { $_.Name -and $_.RAM_MB -gt 0 }).Count
}

Test 'spec fallbacks: a PC with no CIM data but its system, then unlisted RAM and Storage disks' {
    $r = Invoke-Launcher @{
        Win32_ComputerSystem = @(@{ Manufacturer = 'Acer'; Model = 'Aspire 5'; TotalPhysicalMemory = 8589934592 })
        Win32_ComputerSystemProduct = @(@{ Name = 'Aspire A515-56' })
    }
    $s = $r.Clipboard | ConvertFrom-Json
    Check 'CPU' 'Unknown CPU 0 0' "$($s.CPU.Model) $($s.CPU.Cores) $($s.CPU.Threads)"
    Check 'RAM' '8 DDR4 0 1 2' "$($s.RAM.TotalGB) $($s.RAM.Type) $($s.RAM.Speed) $($s.RAM.SlotsUsed) $($s.RAM.TotalSlots)"
    Check 'GPU' 'Standard Display Adapter 0 Unknown' "$($s.GPU.Model) $($s.GPU.VRAM_GB) $($s.GPU.DriverVersion)"
    Check 'Disk' 'True Primary Storage 0 OK SSD' (Format-Disk $r)
    Check 'Motherboard' 'Acer Aspire A515-56' "$($s.Motherboard.Manufacturer) $($s.Motherboard.Model)"
    Check 'Maintenance' 'Unknown 0 Unknown Unknown' "$($s.Maintenance.BatteryHealth) $($s.Maintenance.SystemAgeYears) $($s.Maintenance.OSInstallDate) $($s.Maintenance.HardwareDate)"
    Check 'Display' '1920 1080 60' "$($s.Display.Width) $($s.Display.Height) $($s.Display.RefreshRate)"
    Check 'Software' 'Windows 0' "$($s.Software.OS) $($s.Software.StartupCount)"

    $r = Invoke-Launcher @{
        Win32_PhysicalMemory = @(@{ Capacity = 8589934592; SMBIOSMemoryType = 0; Speed = 5600 })
        Win32_VideoController = @(@{ Name = 'Intel Arc A750'; AdapterRAM = 8589934592 })
        Win32_Battery = @(@{ DesignCapacity = 0; FullChargeCapacity = 42000 })
        PhysicalDisk = @(@{ FriendlyName = 'KINGSTON SNV2S500G'; Size = 500107862016; BusType = 'NVMe' })
        Registry = @{ 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000' = @{ 'HardwareInformation.MemorySize' = 2147483648 } }
    }
    $s = $r.Clipboard | ConvertFrom-Json
    Check 'RAM type' 'DDR5' $s.RAM.Type
    Check 'VRAM over 4 GiB, registry not read' 8 $s.GPU.VRAM_GB
    Check 'battery with no design capacity' 'Unknown' $s.Maintenance.BatteryHealth
    Check 'Disk' 'True KINGSTON SNV2S500G 466 OK NVMe' (Format-Disk $r)
}

Test 'key hand-off: GEMINI_API_KEY in .env beside the exe becomes config.js there' {
    $r = Invoke-Launcher -DotEnv 'PORT=8080', "GEMINI_API_KEY = 'abc' # comment", 'DEBUG=1'
    $bytes = [IO.File]::ReadAllBytes((Join-Path $r.Dir 'config.js'))
    Check 'byte order mark' 'EF BB BF' (($bytes[0..2] | ForEach-Object { $_.ToString('X2') }) -join ' ')
    Check 'config.js' "const CONFIG = { GeminiKey: 'abc' };" ([Text.Encoding]::UTF8.GetString($bytes, 3, $bytes.Length - 3))
}

Test 'error report: no PowerShell to start gives the error box' {
    $r = Invoke-Launcher -NoPowerShell
    Check 'title' 'PC Up Check' $r.Title
    Check 'ended after OK' $true $r.Ended
}

Write-Host "$script:passed passed, $script:failed failed"
exit [int]($script:failed -gt 0)
