/*
 * Collects this machine's hardware and software details by generating a PowerShell script, running
 * it hidden and showing the user a result box. The C# side assembles the script text, writes it to
 * a temp file, starts powershell.exe with the executable's folder as working directory, waits,
 * deletes the file and reports success or failure from the exit code. The script queries CIM
 * classes, builds one nested hashtable, turns it into JSON and puts it on the clipboard. It then
 * writes a config.js next to the executable holding a key read from a .env file in that same
 * folder.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

class ScannerLauncher
{
    [STAThread]
    static void Main()
    {
        // The script is built one line per Append, each ending in CRLF; dropping a "\r\n" would
        // join two statements into one line.
        StringBuilder ps = new StringBuilder();
        ps.Append("\r\n");
        // $finalKey stays empty when .env is absent, unreadable or has no matching line, and the
        // empty catch keeps a read failure from stopping the scan.
        ps.Append("$finalKey = \"\"\r\n");
        ps.Append("try {\r\n");
        ps.Append("    $envPath = Join-Path $PWD \".env\"\r\n");
        ps.Append("    if (Test-Path $envPath) {\r\n");
        // Example: the line GEMINI_API_KEY = 'abc' # note splits on "=" into the name and " 'abc'
        // # note"; the text before "#" is trimmed of spaces, then of single and double quotes,
        // giving abc.
        ps.Append("        $parts = (Get-Content $envPath | Where-Object { $_ -match \"GEMINI_API_KEY\" }) -split \"=\"\r\n");
        ps.Append("        if ($parts.Count -ge 2) { $finalKey = $parts[1].Split(\"#\")[0].Trim().Trim(\"' \").Trim('\"') }\r\n");
        ps.Append("    }\r\n");
        ps.Append("} catch {}\r\n");
        ps.Append("\r\n");
        // Returns the first instance of the CIM class and tries the fallback command only when the
        // class gave nothing. It returns $null on any thrown error, so every later property read
        // must tolerate $null.
        ps.Append("function Get-HardwareInfo {\r\n");
        ps.Append("    param($CimClass, $FallbackCmd)\r\n");
        ps.Append("    try {\r\n");
        ps.Append("        $info = Get-CimInstance $CimClass -ErrorAction SilentlyContinue | Select-Object -First 1\r\n");
        ps.Append("        if ($null -eq $info -and $null -ne $FallbackCmd) { $info = Invoke-Expression $FallbackCmd -ErrorAction SilentlyContinue | Select-Object -First 1 }\r\n");
        ps.Append("        return $info\r\n");
        ps.Append("    } catch { return $null }\r\n");
        ps.Append("}\r\n");
        ps.Append("\r\n");
        ps.Append("$cpu = Get-HardwareInfo \"Win32_Processor\"\r\n");
        // Wrapping in @() makes $mem an array even for one module or none, so Count and [0] behave
        // the same in every case.
        ps.Append("$mem = @(Get-CimInstance Win32_PhysicalMemory -ErrorAction SilentlyContinue)\r\n");
        ps.Append("$gpu = Get-HardwareInfo \"Win32_VideoController\"\r\n");
        ps.Append("$board = Get-HardwareInfo \"Win32_BaseBoard\" \"Get-CimInstance Win32_ComputerSystemProduct\"\r\n");
        ps.Append("$os = Get-HardwareInfo \"Win32_OperatingSystem\"\r\n");
        ps.Append("$sysInfo = Get-HardwareInfo \"Win32_ComputerSystem\"\r\n");
        ps.Append("$bios = Get-HardwareInfo \"Win32_BIOS\"\r\n");
        ps.Append("\r\n");
        ps.Append("# [MAINTENANCE] Battery & System Age (Heuristic)\r\n");
        ps.Append("$battery = Get-HardwareInfo \"Win32_Battery\"\r\n");
        ps.Append("$batteryHealth = \"Unknown\"\r\n");
        // The guard keeps a missing battery or zero design capacity from being divided by.
        // Example: 45000 full charge over 50000 design gives 90%.
        ps.Append("if ($battery -and $battery.DesignCapacity -gt 0) {\r\n");
        ps.Append("    $healthPercent = [Math]::Round(($battery.FullChargeCapacity / $battery.DesignCapacity) * 100)\r\n");
        ps.Append("    $batteryHealth = \"$healthPercent%\"\r\n");
        ps.Append("}\r\n");
        ps.Append("\r\n");
        ps.Append("$sysAgeYears = 0\r\n");
        ps.Append("$installDate = Get-Date # Placeholder\r\n");
        ps.Append("if ($os.InstallDate) {\r\n");
        ps.Append("    try {\r\n");
        ps.Append("        $installDate = $os.InstallDate\r\n");
        // Age is whole days divided by 365, rounded to one decimal: 730 days gives 2.0 years.
        ps.Append("        $sysAgeYears = [Math]::Round((New-TimeSpan -Start $installDate -End (Get-Date)).Days / 365, 1)\r\n");
        ps.Append("    } catch { $sysAgeYears = 0 }\r\n");
        ps.Append("}\r\n");
        ps.Append("\r\n");
        ps.Append("$disks = @(Get-CimInstance Win32_DiskDrive -ErrorAction SilentlyContinue)\r\n");
        // When Win32_DiskDrive returns nothing, Get-PhysicalDisk results are reshaped with
        // calculated properties so Model, Size and InterfaceType exist under the names the Disk
        // entry reads later.
        ps.Append("if ($disks.Count -eq 0) { try { $disks = @(Get-PhysicalDisk -ErrorAction SilentlyContinue | Select-Object @{n='Model';e={$_.FriendlyName}}, @{n='Size';e={$_.Size}}, @{n='InterfaceType';e={$_.BusType}}) } catch {} }\r\n");
        ps.Append("\r\n");
        ps.Append("$vramBytes = if($gpu.AdapterRAM){ [uint64]$gpu.AdapterRAM } else { 0 }\r\n");
        // AdapterRAM values at or below 4294967296 trigger a registry lookup across the display
        // class subkeys. The first entry that has HardwareInformation.MemorySize replaces the
        // value; otherwise the CIM figure stays.
        ps.Append("if ($vramBytes -eq 4294967295 -or $vramBytes -le 4294967296) {\r\n");
        ps.Append("    try {\r\n");
        ps.Append("        $regPath = \"HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\000*\"\r\n");
        ps.Append("        $regVram = Get-ItemProperty $regPath -ErrorAction SilentlyContinue | Where-Object { $_.'HardwareInformation.MemorySize' } | Select-Object -ExpandProperty HardwareInformation.MemorySize -First 1\r\n");
        ps.Append("        if ($regVram) { $vramBytes = [uint64]$regVram }\r\n");
        ps.Append("    } catch {}\r\n");
        ps.Append("}\r\n");
        // Rounded to whole gigabytes: 8589934592 bytes gives 8.
        ps.Append("$vramGB = [Math]::Round($vramBytes / 1GB)\r\n");
        ps.Append("\r\n");
        ps.Append("# Build Final Spec Object\r\n");
        // DDR4 is the result when no modules were read or the SMBIOS type matches none of the
        // listed codes. The speed test above 4800 is reached only for unlisted types.
        ps.Append("$ramType = \"DDR4\"\r\n");
        ps.Append("if ($mem) {\r\n");
        ps.Append("    $smType = $mem[0].SMBIOSMemoryType\r\n");
        ps.Append("    if ($smType -eq 26) { $ramType = \"DDR4\" }\r\n");
        ps.Append("    elseif ($smType -eq 34) { $ramType = \"DDR5\" }\r\n");
        ps.Append("    elseif ($smType -eq 24) { $ramType = \"DDR3\" }\r\n");
        ps.Append("    elseif ($smType -eq 30) { $ramType = \"LPDDR4\" }\r\n");
        ps.Append("    elseif ($smType -eq 35) { $ramType = \"LPDDR5\" }\r\n");
        ps.Append("    elseif ($mem[0].Speed -gt 4800) { $ramType = \"DDR5\" }\r\n");
        ps.Append("}\r\n");
        ps.Append("\r\n");
        ps.Append("$specHash = @{\r\n");
        ps.Append("    ScanTime = Get-Date -Format \"yyyy-MM-dd HH:mm:ss\"\r\n");
        ps.Append("    CPU = @{ Model = if($cpu.Name){$cpu.Name.ToString().Trim()}else{\"Unknown CPU\"}; Cores = if($cpu.NumberOfCores){$cpu.NumberOfCores}else{0}; Threads = if($cpu.NumberOfLogicalProcessors){$cpu.NumberOfLogicalProcessors}else{0} }\r\n");
        // TotalGB sums module capacities when modules were found; otherwise it falls back to the
        // computer system's total physical memory. SlotsUsed is the module count, or 1 with none.
        ps.Append("    RAM = @{ TotalGB = if($mem){ [Math]::Round(($mem | Measure-Object -Property Capacity -Sum).Sum / 1GB) } else { [Math]::Round($sysInfo.TotalPhysicalMemory / 1GB) }; Type = $ramType; Speed = if($mem){$mem[0].Speed}else{0}; SlotsUsed = if($mem){$mem.Count}else{1}; TotalSlots = try { (Get-CimInstance Win32_PhysicalMemoryArray -ErrorAction SilentlyContinue).MemoryDevices[0] } catch { 2 } }\r\n");
        ps.Append("    GPU = @{ Model = if($gpu.Name){$gpu.Name}else{\"Standard Display Adapter\"}; VRAM_GB = $vramGB; DriverVersion = if($gpu.DriverVersion){$gpu.DriverVersion}else{\"Unknown\"} }\r\n");
        // Each disk maps to Model, SizeGB, a fixed Health of "OK" and BusType, taking whichever of
        // the two property-name sets is present. With no disks, a single entry of size 0 is
        // emitted so Disk is never empty.
        ps.Append("    Disk = @(if($disks){ @($disks | ForEach-Object { @{ Model = if($_.Model){$_.Model}else{$_.FriendlyName}; SizeGB = [Math]::Round($_.Size / 1GB, 0); Health = \"OK\"; BusType = if($_.InterfaceType){$_.InterfaceType}else{$_.BusType} } }) } else { @(@{Model=\"Primary Storage\"; SizeGB=0; Health=\"OK\"; BusType=\"SSD\"}) })\r\n");
        ps.Append("    Motherboard = @{ Manufacturer = if($board.Manufacturer){$board.Manufacturer}else{$sysInfo.Manufacturer}; Model = if($board.Product){$board.Product}else{if($board.Name){$board.Name}else{\"Generic MB\"}} }\r\n");
        ps.Append("    System = @{ Manufacturer = if($sysInfo.Manufacturer){$sysInfo.Manufacturer}else{\"Unknown\"}; Model = if($sysInfo.Model){$sysInfo.Model}else{\"Unknown\"} }\r\n");
        ps.Append("    Maintenance = @{\r\n");
        ps.Append("        BatteryHealth = $batteryHealth;\r\n");
        ps.Append("        SystemAgeYears = $sysAgeYears;\r\n");
        ps.Append("        OSInstallDate = if($os.InstallDate){ $os.InstallDate.ToString(\"yyyy-MM-dd\") }else{\"Unknown\"};\r\n");
        ps.Append("        HardwareDate = if($bios.ReleaseDate){ $bios.ReleaseDate.ToString(\"yyyy-MM-dd\") }else{\"Unknown\"}\r\n");
        ps.Append("    }\r\n");
        // Width, height and refresh default to 1920, 1080 and 60 when the video controller reports
        // none.
        ps.Append("    Display = @{ Width = if($gpu.CurrentHorizontalResolution){$gpu.CurrentHorizontalResolution}else{1920}; Height = if($gpu.CurrentVerticalResolution){$gpu.CurrentVerticalResolution}else{1080}; RefreshRate = if($gpu.CurrentRefreshRate){$gpu.CurrentRefreshRate}else{60} }\r\n");
        // TopProcesses are the five processes with the largest working set, converted to whole
        // megabytes.
        ps.Append("    Software = @{ OS = if($os.Caption){$os.Caption}else{\"Windows\"}; StartupCount = (Get-CimInstance Win32_StartupCommand -ErrorAction SilentlyContinue).Count; TopProcesses = @(Get-Process | Sort-Object WorkingSet64 -Descending -ErrorAction SilentlyContinue | Select-Object -First 5 | ForEach-Object { @{ Name = $_.ProcessName; RAM_MB = [Math]::Round($_.WorkingSet64 / 1MB) } }) }\r\n");
        ps.Append("}\r\n");
        ps.Append("\r\n");
        // Depth 10 is needed because ConvertTo-Json otherwise stops at depth 2, which would
        // flatten the per-disk and per-process tables into strings.
        ps.Append("$jsonOut = $specHash | ConvertTo-Json -Depth 10\r\n");
        ps.Append("$jsonOut | Set-Clipboard\r\n");
        ps.Append("try {\r\n");
        // config.js lands in $PWD, the executable's folder. A write failure is swallowed, so the
        // scan still ends with exit code 0.
        ps.Append("    $configText = \"const CONFIG = { GeminiKey: '\" + $finalKey + \"' };\"\r\n");
        ps.Append("    [System.IO.File]::WriteAllText((Join-Path $PWD \"config.js\"), $configText, [System.Text.Encoding]::UTF8)\r\n");
        ps.Append("} catch {}\r\n");

        // The same temp file name is used on every run, so each run overwrites the previous
        // script.
        string scriptPath = Path.Combine(Path.GetTempPath(), "pcupcheck_scan.ps1");
        try
        {
            File.WriteAllText(scriptPath, ps.ToString(), Encoding.UTF8);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            // -NoProfile skips profile scripts. -ExecutionPolicy Bypass lets the unsigned temp
            // script run under a restrictive policy, for this process only.
            psi.Arguments = string.Format("-NoProfile -ExecutionPolicy Bypass -File \"{0}\"", scriptPath);
            // This becomes $PWD inside the script, which is where it looks for .env and writes
            // config.js.
            psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // UseShellExecute must be false for CreateNoWindow to hide the console window.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            Process p = Process.Start(psi);
            // Blocking here ensures the clipboard already holds the JSON when the message box
            // tells the user to paste.
            p.WaitForExit();

            if (File.Exists(scriptPath))
            {
                // The temp script is removed before the exit code is checked, so a failing run is
                // cleaned up too.
                File.Delete(scriptPath);
            }
            // A nonzero exit code becomes an exception so it reaches the same error box as file
            // and start failures.
            if (p.ExitCode != 0)
            {
                throw new Exception("The scan script exited with code " + p.ExitCode);
            }

            string msg = "[PC UP CHECK] System precision analysis complete!\n\n" +
                         "1. Your PC specs have been automatically copied to the clipboard.\n" +
                         "2. Return to the webpage and click 'Paste Scan Data' or\n   press 'Ctrl + V' to enter the data.\n\n" +
                         "AI will immediately start analyzing the optimal upgrade path.";
            MessageBox.Show(msg, "PC Up Check - Analysis Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Errors writing the file or starting PowerShell, and a script that exits with an error,
            // land here. Errors that the script catches or silences never reach this handler.
            MessageBox.Show("An error occurred during execution: " + ex.Message, "PC Up Check", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
