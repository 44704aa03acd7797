#!/usr/bin/env bash
# For the Gmail stand-in: writes, into the given folder (the API's working directory), the
# client_secret.json and the stored token that Google.Apis.Auth reads, so that no browser opens.
# They are made-up local values; nothing reaches Google.
set -e
dir=${1:-.}
store="$dir/.credentials/gmail-dotnet-quickstart.json"
mkdir -p "$store"
[ -f "$dir/client_secret.json" ] || echo '{"installed":{"client_id":"local-client","client_secret":"local-secret","auth_uri":"http://localhost/auth","token_uri":"http://localhost/token","redirect_uris":["http://localhost"]}}' >"$dir/client_secret.json"
f="$store/Google.Apis.Auth.OAuth2.Responses.TokenResponse-clinic-mailbox@mail.example"
[ -f "$f" ] || echo '{"access_token":"local-token","token_type":"Bearer","expires_in":3600,"refresh_token":"local-refresh","scope":"https://www.googleapis.com/auth/gmail.send","Issued":"2026-01-01T00:00:00","IssuedUtc":"2026-01-01T00:00:00Z"}' >"$f"
