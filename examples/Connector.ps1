# Sample connector script: the runner passes the request JSON as $requestString.
$request = $requestString | ConvertFrom-Json
@{ userList = @(@{ login = $request.login; connectorOperation = $connectorOperation }) } | ConvertTo-Json -Compress -Depth 5
