# Stand-in (代役) for Windows' network stack: the NetAdapter, NetTCPIP and DnsClient cmdlets, netsh
# and the Tcpip/Tcpip6 NameServer registry values, with only the parameters this project's scripts
# pass. The machine is a JSON state file named by $env:NETSTATE_FILE: each call reads it and writes
# back what it changes. stubs/netstate.json is a sample machine.
#
# Model: an IP interface exists where the adapter has an ipv4/ipv6 block; a persistent route is in
# both stores, an active one only in ActiveStore; the network bridge is an adapter whose description
# contains Multiplexor, with ms_bridge enabled, and its members are the adapters with ms_implat
# enabled (Windows allows one bridge).

function Read-State { Get-Content -Raw -LiteralPath $env:NETSTATE_FILE | ConvertFrom-Json }
function Save-State($s) { $s | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath $env:NETSTATE_FILE -Encoding utf8NoBOM }

# Writes an error the way the calling script asked for: -ErrorAction if given, else the caller's
# $ErrorActionPreference (a module function does not see the caller's preference by itself), with
# the error category Windows gives (ObjectNotFound for a filtered query that matches nothing).
function Fail($cmd, [string]$message, [string]$category = 'NotSpecified') {
  $bound = $cmd.MyInvocation.BoundParameters
  $pref = if ($bound.ContainsKey('ErrorAction')) { "$($bound['ErrorAction'])" } else { "$($cmd.SessionState.PSVariable.GetValue('ErrorActionPreference'))" }
  $record = [Management.Automation.ErrorRecord]::new([Exception]::new($message), 'StandIn', $category, $null)
  if ($pref -eq 'Stop') { throw $record }
  if ($pref -notin 'SilentlyContinue', 'Ignore') { $cmd.WriteError($record) }
}

function Family([string]$address) { if ($address.Contains(':')) { 'IPv6' } else { 'IPv4' } }

# The adapters a call names by -Name/-InterfaceAlias or -InterfaceIndex (all when neither is given).
function Select-Adapter($cmd, $s, $name, $index) {
  $found = @($s.adapters | Where-Object { (-not $name -or $_.Name -eq $name) -and (-not $index -or $_.ifIndex -eq $index) })
  if (($name -or $index) -and $found.Count -eq 0) { Fail $cmd "No MSFT_NetAdapter objects found with property 'Name' equal to '$name$index'." }
  $found
}

function Get-NetAdapter {
  [CmdletBinding()] param([string]$Name, [switch]$IncludeHidden)
  foreach ($a in Select-Adapter $PSCmdlet (Read-State) $Name $null) {
    [pscustomobject]@{
      Name = $a.Name; InterfaceDescription = $a.InterfaceDescription; ifIndex = $a.ifIndex; InterfaceGuid = $a.InterfaceGuid
      Status = $(if ($a.AdminStatus -eq 'Down') { 'Disabled' } else { $a.Status }); AdminStatus = $a.AdminStatus
      MediaType = $a.MediaType; HardwareInterface = $a.HardwareInterface; MacAddress = $a.MacAddress; LinkSpeed = $a.LinkSpeed
    }
  }
}

function Set-AdminStatus($cmd, $name, $value) {
  $s = Read-State
  foreach ($a in Select-Adapter $cmd $s $name $null) { $a.AdminStatus = $value }
  Save-State $s
}
function Enable-NetAdapter { [CmdletBinding(SupportsShouldProcess)] param([string]$Name) Set-AdminStatus $PSCmdlet $Name 'Up' }
function Disable-NetAdapter { [CmdletBinding(SupportsShouldProcess)] param([string]$Name) Set-AdminStatus $PSCmdlet $Name 'Down' }

function Get-NetAdapterBinding {
  [CmdletBinding()] param([string]$Name, [string]$ComponentID)
  foreach ($a in Select-Adapter $PSCmdlet (Read-State) $Name $null) {
    foreach ($b in $a.bindings.PSObject.Properties) {
      if (-not $ComponentID -or $b.Name -eq $ComponentID) { [pscustomobject]@{ Name = $a.Name; ComponentID = $b.Name; Enabled = [bool]$b.Value } }
    }
  }
}

function Set-Binding($cmd, $name, $componentId, [bool]$enabled) {
  $s = Read-State
  foreach ($a in Select-Adapter $cmd $s $name $null) {
    if ($null -eq $a.bindings.$componentId) { Fail $cmd "No binding '$componentId' on adapter '$($a.Name)'."; return }
    $a.bindings.$componentId = $enabled
  }
  Save-State $s
}
function Enable-NetAdapterBinding { [CmdletBinding()] param([string]$Name, [string]$ComponentID) Set-Binding $PSCmdlet $Name $ComponentID $true }
function Disable-NetAdapterBinding { [CmdletBinding()] param([string]$Name, [string]$ComponentID) Set-Binding $PSCmdlet $Name $ComponentID $false }

# One object for each IP interface (adapter and family) the call names.
function Select-Interface($cmd, $s, $alias, $index, $family) {
  foreach ($a in Select-Adapter $cmd $s $alias $index) {
    foreach ($f in 'IPv4', 'IPv6') {
      $block = $a.($f.ToLowerInvariant())
      if ($block -and (-not $family -or $family -eq $f)) { [pscustomobject]@{ Adapter = $a; Family = $f; Block = $block } }
    }
  }
}

$InterfaceFlags = 'Dhcp', 'AutomaticMetric', 'InterfaceMetric', 'Forwarding', 'RouterDiscovery', 'Advertising', 'ManagedAddressConfiguration', 'OtherStatefulConfiguration'

function Get-NetIPInterface {
  [CmdletBinding()] param([string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily)
  $found = @(Select-Interface $PSCmdlet (Read-State) $InterfaceAlias $InterfaceIndex $AddressFamily)
  if ($found.Count -eq 0) { Fail $PSCmdlet "No MSFT_NetIPInterface objects found for '$InterfaceAlias$InterfaceIndex' $AddressFamily."; return }
  foreach ($i in $found) {
    $o = [ordered]@{ ifIndex = $i.Adapter.ifIndex; InterfaceAlias = $i.Adapter.Name; AddressFamily = $i.Family }
    foreach ($k in $InterfaceFlags) { $o[$k] = $i.Block.$k }
    [pscustomobject]$o
  }
}

function Set-NetIPInterface {
  [CmdletBinding()] param(
    [string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily,
    [ValidateSet('Enabled', 'Disabled')][string]$Dhcp, [ValidateSet('Enabled', 'Disabled')][string]$AutomaticMetric,
    [uint32]$InterfaceMetric, [ValidateSet('Enabled', 'Disabled')][string]$Forwarding,
    [ValidateSet('Enabled', 'Disabled', 'ControlledByDHCP')][string]$RouterDiscovery, [ValidateSet('Enabled', 'Disabled')][string]$Advertising,
    [ValidateSet('Enabled', 'Disabled')][string]$ManagedAddressConfiguration, [ValidateSet('Enabled', 'Disabled')][string]$OtherStatefulConfiguration)
  $s = Read-State
  $found = @(Select-Interface $PSCmdlet $s $InterfaceAlias $InterfaceIndex $AddressFamily)
  if ($found.Count -eq 0) { Fail $PSCmdlet "No MSFT_NetIPInterface objects found for '$InterfaceAlias$InterfaceIndex' $AddressFamily."; return }
  foreach ($i in $found) {
    foreach ($k in $InterfaceFlags) { if ($PSBoundParameters.ContainsKey($k)) { $i.Block.$k = $PSBoundParameters[$k] } }
  }
  Save-State $s
}

function Out-Address($s, $e) {
  $a = $s.adapters | Where-Object { $_.ifIndex -eq $e.ifIndex }
  [pscustomobject]@{
    IPAddress = $e.IPAddress; ifIndex = $e.ifIndex; InterfaceIndex = $e.ifIndex; InterfaceAlias = $a.Name; AddressFamily = (Family $e.IPAddress)
    PrefixLength = $e.PrefixLength; PrefixOrigin = $e.PrefixOrigin; Type = $e.Type; SkipAsSource = $e.SkipAsSource
  }
}

function Get-NetIPAddress {
  [CmdletBinding()] param([string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily)
  $s = Read-State
  $indexes = @(Select-Adapter $PSCmdlet $s $InterfaceAlias $InterfaceIndex | ForEach-Object { $_.ifIndex })
  foreach ($e in $s.addresses) {
    if ($e.ifIndex -in $indexes -and (-not $AddressFamily -or (Family $e.IPAddress) -eq $AddressFamily)) { Out-Address $s $e }
  }
}

function New-NetIPAddress {
  [CmdletBinding(SupportsShouldProcess)] param(
    [string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily, [string]$IPAddress, [int]$PrefixLength, [bool]$SkipAsSource)
  $s = Read-State
  $a = @(Select-Adapter $PSCmdlet $s $InterfaceAlias $InterfaceIndex)
  if ($a.Count -ne 1) { return }
  if (@($s.addresses | Where-Object { $_.ifIndex -eq $a[0].ifIndex -and $_.IPAddress -eq $IPAddress }).Count -gt 0) { Fail $PSCmdlet "The object already exists: $IPAddress"; return }
  $e = [pscustomobject]@{ ifIndex = $a[0].ifIndex; IPAddress = $IPAddress; PrefixLength = $PrefixLength; PrefixOrigin = 'Manual'; Type = 'Unicast'; SkipAsSource = $SkipAsSource }
  $s.addresses = @($s.addresses) + $e
  Save-State $s
  Out-Address $s $e
}

function Remove-NetIPAddress {
  [CmdletBinding(SupportsShouldProcess)] param(
    [string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily, [string]$IPAddress, [Parameter(ValueFromPipeline)]$InputObject)
  process {
    $s = Read-State
    if ($InputObject) { $indexes = @($InputObject.ifIndex); $IPAddress = $InputObject.IPAddress }
    else { $indexes = @(Select-Adapter $PSCmdlet $s $InterfaceAlias $InterfaceIndex | ForEach-Object { $_.ifIndex }) }
    $keep = @($s.addresses | Where-Object { -not ($_.ifIndex -in $indexes -and $_.IPAddress -eq $IPAddress) })
    if ($keep.Count -eq @($s.addresses).Count) { Fail $PSCmdlet "No MSFT_NetIPAddress objects found with IPAddress '$IPAddress'."; return }
    $s.addresses = $keep
    Save-State $s
  }
}

function Lifetime($seconds) { if ($null -eq $seconds) { [TimeSpan]::MaxValue } else { [TimeSpan]::FromSeconds($seconds) } }

function Get-NetRoute {
  [CmdletBinding()] param([string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily, [string]$DestinationPrefix, [string]$PolicyStore)
  $s = Read-State
  $indexes = @(Select-Adapter $PSCmdlet $s $InterfaceAlias $InterfaceIndex | ForEach-Object { $_.ifIndex })
  $found = @(foreach ($r in $s.routes) {
    if ($r.ifIndex -notin $indexes -or ($PolicyStore -eq 'PersistentStore' -and -not $r.persistent)) { continue }
    if (($AddressFamily -and (Family $r.DestinationPrefix) -ne $AddressFamily) -or ($DestinationPrefix -and $r.DestinationPrefix -ne $DestinationPrefix)) { continue }
    [pscustomobject]@{
      ifIndex = $r.ifIndex; InterfaceIndex = $r.ifIndex; AddressFamily = (Family $r.DestinationPrefix); DestinationPrefix = $r.DestinationPrefix
      NextHop = $r.NextHop; RouteMetric = $r.RouteMetric; Protocol = $r.Protocol; Publish = $r.Publish
      ValidLifetime = (Lifetime $r.ValidLifetime); PreferredLifetime = (Lifetime $r.PreferredLifetime)
    }
  })
  # Like the CIM cmdlet, a filtered query that matches nothing is an ObjectNotFound error.
  if ($found.Count -eq 0 -and $PSBoundParameters.Count -gt 0) { Fail $PSCmdlet 'No matching MSFT_NetRoute objects found.' 'ObjectNotFound'; return }
  $found
}

function New-NetRoute {
  [CmdletBinding(SupportsShouldProcess)] param(
    [string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily, [string]$DestinationPrefix, [string]$NextHop,
    [uint32]$RouteMetric = 256, [ValidateSet('PersistentStore', 'ActiveStore')][string]$PolicyStore,
    [ValidateSet('No', 'Yes', 'Age')][string]$Publish = 'No', [TimeSpan]$ValidLifetime = [TimeSpan]::MaxValue, [TimeSpan]$PreferredLifetime = [TimeSpan]::MaxValue)
  $s = Read-State
  $a = @(Select-Adapter $PSCmdlet $s $InterfaceAlias $InterfaceIndex)
  if ($a.Count -ne 1) { return }
  # Without a next hop the route is on-link.
  if (-not $NextHop) { $NextHop = if ((Family $DestinationPrefix) -eq 'IPv6') { '::' } else { '0.0.0.0' } }
  if (@($s.routes | Where-Object { $_.ifIndex -eq $a[0].ifIndex -and $_.DestinationPrefix -eq $DestinationPrefix -and $_.NextHop -eq $NextHop }).Count -gt 0) {
    Fail $PSCmdlet "The object already exists: $DestinationPrefix"; return
  }
  $seconds = { param($t) if ($t -eq [TimeSpan]::MaxValue) { $null } else { [uint32]$t.TotalSeconds } }
  $s.routes = @($s.routes) + [pscustomobject]@{
    ifIndex = $a[0].ifIndex; DestinationPrefix = $DestinationPrefix; NextHop = $NextHop; RouteMetric = $RouteMetric; Protocol = 'NetMgmt'
    persistent = ($PolicyStore -ne 'ActiveStore'); Publish = $Publish; ValidLifetime = (& $seconds $ValidLifetime); PreferredLifetime = (& $seconds $PreferredLifetime)
  }
  Save-State $s
}

function Remove-NetRoute {
  [CmdletBinding(SupportsShouldProcess)] param(
    [string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily, [string]$DestinationPrefix, [string]$NextHop, [string]$PolicyStore)
  $s = Read-State
  $indexes = @(Select-Adapter $PSCmdlet $s $InterfaceAlias $InterfaceIndex | ForEach-Object { $_.ifIndex })
  $keep = @($s.routes | Where-Object {
      -not ($_.ifIndex -in $indexes -and $_.DestinationPrefix -eq $DestinationPrefix -and (-not $NextHop -or $_.NextHop -eq $NextHop) -and
        ($PolicyStore -ne 'PersistentStore' -or $_.persistent)) })
  if ($keep.Count -eq @($s.routes).Count) { Fail $PSCmdlet "No MSFT_NetRoute objects found with DestinationPrefix '$DestinationPrefix'."; return }
  $s.routes = $keep
  Save-State $s
}

# In use: the static servers (the NameServer value) where set, else those DHCP gave.
function Get-DnsClientServerAddress {
  [CmdletBinding()] param([string]$InterfaceAlias, [int]$InterfaceIndex, [string]$AddressFamily)
  foreach ($i in Select-Interface $PSCmdlet (Read-State) $InterfaceAlias $InterfaceIndex $AddressFamily) {
    $servers = if (@($i.Block.nameServer).Count -gt 0) { @($i.Block.nameServer) } else { @($i.Block.dhcpDns) }
    [pscustomobject]@{ InterfaceAlias = $i.Adapter.Name; InterfaceIndex = $i.Adapter.ifIndex; AddressFamily = $i.Family; ServerAddresses = $servers }
  }
}

function Set-DnsClientServerAddress {
  [CmdletBinding(SupportsShouldProcess)] param([string]$InterfaceAlias, $InputObject, [string[]]$ServerAddresses, [switch]$ResetServerAddresses)
  $s = Read-State
  $found = if ($InputObject) { @(Select-Interface $PSCmdlet $s $null $InputObject.InterfaceIndex $InputObject.AddressFamily) }
           else { @(Select-Interface $PSCmdlet $s $InterfaceAlias $null $null) }
  foreach ($i in $found) {
    if ($ResetServerAddresses) { $i.Block.nameServer = @() }
    elseif (@($ServerAddresses | Where-Object { (Family $_) -eq $i.Family }).Count -gt 0) { $i.Block.nameServer = @($ServerAddresses | Where-Object { (Family $_) -eq $i.Family }) }
  }
  Save-State $s
}

# The Tcpip/Tcpip6 interface keys' NameServer value; any other path goes to the real cmdlet.
function Get-ItemProperty {
  [CmdletBinding()] param([Parameter(Position = 0)][string]$Path, [Parameter(Position = 1)][string]$Name)
  if ($Path -notmatch '^HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip(6?)\\Parameters\\Interfaces\\(.+)$') {
    return Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters
  }
  $family = if ($Matches[1]) { 'ipv6' } else { 'ipv4' }
  $guid = $Matches[2]
  $a = (Read-State).adapters | Where-Object { $_.InterfaceGuid -eq $guid -or $_.InterfaceGuid -eq "{$guid}" } | Select-Object -First 1
  if (-not $a -or -not $a.$family) { Fail $PSCmdlet "Cannot find path '$Path' because it does not exist."; return }
  [pscustomobject]@{ NameServer = (@($a.$family.nameServer) -join ',') }
}

# netsh: interface ipv6 set interface NAME managedaddress=.. otherstateful=..; bridge create/add/show adapter/destroy.
function netsh {
  [CmdletBinding()] param([Parameter(ValueFromRemainingArguments)][string[]]$Words)
  $s = Read-State
  $line = $Words -join ' '
  if ($line -match '^interface ipv6 set interface (.+?)((?: \w+=\w+)+)$') {
    $a = @(Select-Adapter $PSCmdlet $s $Matches[1] $null)
    if ($a.Count -ne 1 -or -not $a[0].ipv6) { Fail $PSCmdlet 'The filename, directory name, or volume label syntax is incorrect.'; return }
    foreach ($pair in $Matches[2].Trim() -split ' ') {
      $key, $value = $pair -split '='
      $flag = @{ managedaddress = 'ManagedAddressConfiguration'; otherstateful = 'OtherStatefulConfiguration' }[$key]
      if (-not $flag -or $value -notin 'enabled', 'disabled') { Fail $PSCmdlet "The parameter is incorrect: $pair"; return }
      $a[0].ipv6.$flag = (Get-Culture).TextInfo.ToTitleCase($value)
    }
    Save-State $s
    'Ok.'
  }
  elseif ($line -match '^bridge create (\d+) (\d+)$') {
    $members = @($s.adapters | Where-Object { $_.ifIndex -in [int]$Matches[1], [int]$Matches[2] })
    if ($members.Count -ne 2) { Fail $PSCmdlet 'The bridge could not be created: adapter not found.'; return }
    foreach ($m in $members) { $m.bindings.ms_implat = $true }
    $s.adapters = @($s.adapters) + [pscustomobject]@{
      Name = 'ネットワーク ブリッジ'; InterfaceDescription = 'Microsoft Network Adapter Multiplexor Driver'
      ifIndex = 1 + ($s.adapters | Measure-Object -Property ifIndex -Maximum).Maximum; InterfaceGuid = '{' + [guid]::NewGuid().ToString().ToUpperInvariant() + '}'
      Status = 'Up'; AdminStatus = 'Up'; MediaType = '802.3'; HardwareInterface = $false; MacAddress = $members[0].MacAddress; LinkSpeed = $members[0].LinkSpeed
      bindings = [pscustomobject]@{ ms_tcpip = $true; ms_tcpip6 = $true; ms_bridge = $true; ms_implat = $false }
    }
    Save-State $s
    'Ok.'
  }
  elseif ($line -match '^bridge add (\d+) to (\{[0-9A-Fa-f-]+\})$') {
    $bridge = @($s.adapters | Where-Object { $_.InterfaceGuid -eq $Matches[2] -and $_.bindings.ms_bridge })
    $member = @($s.adapters | Where-Object { $_.ifIndex -eq [int]$Matches[1] })
    if ($bridge.Count -ne 1 -or $member.Count -ne 1) { Fail $PSCmdlet 'The bridge or the adapter was not found.'; return }
    $member[0].bindings.ms_implat = $true
    Save-State $s
    'Ok.'
  }
  elseif ($line -eq 'bridge show adapter') {
    'ID  Adapter GUID                            Name  Member  ForceCompatibilityMode  State'
    '--  --------------------------------------  ----  ------  ----------------------  -----'
    foreach ($a in $s.adapters | Where-Object { $_.HardwareInterface -and $_.MediaType -eq '802.3' -and $_.Status -ne 'Not Present' }) {
      "$($a.ifIndex)  $($a.InterfaceGuid)  $($a.Name)  $(if ($a.bindings.ms_implat) { 'Yes' } else { 'No' })  No  $(if ($a.Status -eq 'Up') { 'Enabled' } else { 'Disabled' })"
    }
  }
  elseif ($line -match '^bridge destroy (\{[0-9A-Fa-f-]+\})$') {
    $guid = $Matches[1]
    $bridge = @($s.adapters | Where-Object { $_.InterfaceGuid -eq $guid -and $_.bindings.ms_bridge })
    if ($bridge.Count -ne 1) { Fail $PSCmdlet "The bridge $guid was not found."; return }
    foreach ($a in $s.adapters) { $a.bindings.ms_implat = $false }
    $s.adapters = @($s.adapters | Where-Object { $_.InterfaceGuid -ne $guid })
    Save-State $s
    'Ok.'
  }
  else { Fail $PSCmdlet "The following command was not found: $line." }
}

Export-ModuleMember -Function Get-NetAdapter, Enable-NetAdapter, Disable-NetAdapter, Get-NetAdapterBinding, Enable-NetAdapterBinding,
  Disable-NetAdapterBinding, Get-NetIPInterface, Set-NetIPInterface, Get-NetIPAddress, New-NetIPAddress, Remove-NetIPAddress,
  Get-NetRoute, New-NetRoute, Remove-NetRoute, Get-DnsClientServerAddress, Set-DnsClientServerAddress, Get-ItemProperty, netsh
