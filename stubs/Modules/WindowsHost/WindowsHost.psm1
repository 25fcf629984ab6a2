# Stand-in for the Windows host that the scan script reads: CIM (Get-CimInstance), the storage
# module (Get-PhysicalDisk) and the registry (Get-ItemProperty). It serves the machine described
# in the JSON file that $env:STUB_MACHINE names: class name to instances, PhysicalDisk, and
# Registry (key path to named values). pwsh loads it at the script's first Get-CimInstance.

function Get-Machine { Get-Content -Raw $env:STUB_MACHINE | ConvertFrom-Json }

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$ClassName)
    foreach ($instance in (Get-Machine).$ClassName) { $instance }
}

function Get-PhysicalDisk {
    [CmdletBinding()]
    param()
    foreach ($disk in (Get-Machine).PhysicalDisk) { $disk }
}

function Get-ItemProperty {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path)
    foreach ($key in (Get-Machine).Registry.PSObject.Properties) { if ($key.Name -like $Path) { $key.Value } }
}

Export-ModuleMember -Function Get-CimInstance, Get-PhysicalDisk, Get-ItemProperty
