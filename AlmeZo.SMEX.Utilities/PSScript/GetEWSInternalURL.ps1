# Prints the internal URLs of this server's EWS virtual directories, joined with ';'.
# Needs Exchange's management snap-in, which the caller loads.
$urls = Get-WebServicesVirtualDirectory -Server ([Environment]::MachineName) |
    Where-Object { $_.InternalUrl } | ForEach-Object { $_.InternalUrl.AbsoluteUri }
$urls -join ';'
