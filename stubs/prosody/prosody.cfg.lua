-- Stand-in for the Jabber server the client talks to: the configuration of Debian's prosody on
-- 127.0.0.1 (start.sh beside this file starts it and makes the accounts with prosodyctl).
-- The client speaks SASL PLAIN on an unencrypted stream, registers accounts in-band and joins
-- rooms it never configures, so: no encryption required, plain authentication allowed,
-- in-band registration on, and a multi-user chat component whose new rooms are not locked.
-- MCHAT_PROSODY_DATA and MCHAT_PROSODY_PORT (environment) let the tests run their own server.

local data = ENV_MCHAT_PROSODY_DATA or "/tmp/mchat-prosody"
run_as_root = true -- CI runs as root; the server stays the user who started it
data_path = data
pidfile = data .. "/prosody.pid"
interfaces = { "127.0.0.1" }
c2s_ports = { tonumber(ENV_MCHAT_PROSODY_PORT) or 5222 }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
allow_registration = true
certificates = "/etc/prosody/certs"
log = { info = data .. "/prosody.log" }

modules_enabled = {
	"roster"; "saslauth"; "disco"; "register"; "vcard"; "version"; "lastactivity";
	"ping"; "time"; "uptime"; "private"; "offline"; "posix";
}
modules_disabled = { "s2s"; "tls"; }

VirtualHost "localhost"

Component "conference.localhost" "muc"
	muc_room_locking = false
