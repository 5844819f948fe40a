# Sends one request to a waiting connector request runner through IPCommunicator's PipesClient,
# as the connector service does, and prints the runner's reply.
Param([string]$PipeName, [string]$Data = '{"login":"jdoe"}', [string]$Operation = 'SearchUsers')
Add-Type -Path "$PSScriptRoot/../IPCommunicator/bin/Debug/net10.0/IPCommunicator.dll"
$header = @{ ConnectorOperation = $Operation; RequestID = $PipeName; ConnectorName = 'SampleConnector'; SecureStringAttributes = @() } | ConvertTo-Json -Compress
$client = [IPCommunicator.PipesClient]::new([IPCommunicator.IPCJsonReader]::new([IPCommunicator.IPCStringReader]::new()))
$message = [IPCommunicator.Models.MessageInfo]@{ Header = $header; Data = $Data }
$client.RequestProcessing($message, [TimeSpan]::FromSeconds(10), $PipeName).GetAwaiter().GetResult().Data
