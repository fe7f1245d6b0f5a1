# As GetEWSInternalURL.ps1, with TLS 1.2 set first.
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
& (Join-Path $PSScriptRoot 'GetEWSInternalURL.ps1')
