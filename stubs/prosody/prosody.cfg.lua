-- Configuration of the local prosody (Debian's package), the XMPP server the program talks to in tries
-- and tests. start.sh sets NHIM_PROSODY_DATA (a folder outside the repository) and NHIM_PROSODY_MODULES.
local data = os.getenv("NHIM_PROSODY_DATA") or "/tmp/nhim-prosody"

run_as_root = true
certificates = data
pidfile = data .. "/prosody.pid"
data_path = data
plugin_paths = { os.getenv("NHIM_PROSODY_MODULES") }
log = { info = data .. "/prosody.log", error = "*stderr" }

interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
proxy65_ports = { 5000 }
s2s_ports = { }
admin_socket = data .. "/prosody.sock"
admins = { "admin@localhost" }

modules_enabled = {
	"roster"; "saslauth"; "disco"; "private"; "vcard_legacy"; "version"; "time"; "ping";
	"register"; "adhoc"; "admin_adhoc"; "posix"; "gmail_notify";
}
modules_disabled = { "s2s"; "tls"; "offline" }

c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
allow_registration = true
min_seconds_between_registrations = 0
storage = "internal"

VirtualHost "localhost"

Component "conference.localhost" "muc"
	restrict_room_creation = false
	-- A room made by a plain join opens at once, without its owner submitting a configuration.
	muc_room_locking = false

Component "proxy.localhost" "proxy65"
	proxy65_address = "127.0.0.1"
	proxy65_acl = { "localhost" }
