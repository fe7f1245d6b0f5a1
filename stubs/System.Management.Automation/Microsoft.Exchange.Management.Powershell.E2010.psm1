# Stand-in for Exchange's management snap-in (the host, not rebuilt): the one cmdlet the product's script
# calls. The stand-in Exchange's EWS virtual directories are the URLs in $env:EXCHANGE_STANDIN_EWS_URLS,
# separated by ';' (the tests and the example set it to their stand-in server's URL).
function Get-WebServicesVirtualDirectory {
    param([string]$Server)
    foreach ($url in ($env:EXCHANGE_STANDIN_EWS_URLS -split ';' | Where-Object { $_ })) {
        [pscustomobject]@{ Server = $Server; Name = 'EWS (Default Web Site)'; InternalUrl = [uri]$url }
    }
}
