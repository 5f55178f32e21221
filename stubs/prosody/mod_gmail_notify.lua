-- Stands in for Google's mail notification service (google:mail:notify, as Google Talk served it):
-- answers an account's mail query from a plain mail list and pushes new-mail when the list changes.
-- The list of user "alice" is <gmail_notify_dir>/alice.txt (default dir: the data path + "/mail"),
-- one mail a line: "<unix time in ms> <sender> <subject>", e.g.
--   echo "$(date +%s%3N) carol@example.org Hello" >> /tmp/nhim-prosody/mail/alice.txt
-- A query counts the mails newer than its newer-than-time (all mails without one).

local st = require "util.stanza";
local lfs = require "lfs";
local now = require "util.time".now;

local xmlns = "google:mail:notify";
local dir = module:get_option_string("gmail_notify_dir", prosody.paths.data .. "/mail");
local host = module.host;
local seen = {}; -- file name -> "size mtime" at the last look

local function list_file(user)
	return dir .. "/" .. user .. ".txt";
end

local function state(file)
	local attr = lfs.attributes(file);
	return attr and (attr.size .. " " .. attr.modification);
end

module:hook("iq-get/self/" .. xmlns .. ":query", function(event)
	local origin, stanza = event.origin, event.stanza;
	local newer = tonumber(stanza.tags[1].attr["newer-than-time"]) or -1;
	local file = list_file(origin.username);
	local matched = 0;
	local f = io.open(file);
	if f then
		for line in f:lines() do
			local time = tonumber(line:match("^%s*(%d+)"));
			if time and time > newer then
				matched = matched + 1;
			end
		end
		f:close();
	end
	origin.send(st.reply(stanza):tag("mailbox", {
		xmlns = xmlns;
		["result-time"] = ("%d"):format(math.floor(now() * 1000));
		["total-matched"] = tostring(matched);
		["total-estimate"] = "0";
		url = "file://" .. file;
	}));
	return true;
end);

local function lists()
	if lfs.attributes(dir, "mode") ~= "directory" then
		return function() end;
	end
	return lfs.dir(dir);
end

-- Looks at the lists every 2 seconds; a changed one is pushed to every resource of its account.
local function poll()
	for name in lists() do
		local file, user = dir .. "/" .. name, name:match("^(.+)%.txt$");
		local now_state = state(file);
		if user and now_state ~= seen[file] then
			seen[file] = now_state;
			local account = prosody.hosts[host].sessions[user];
			for _, session in pairs(account and account.sessions or {}) do
				module:send(st.iq({ type = "set", from = user .. "@" .. host, to = session.full_jid, id = "new-mail-" .. math.floor(now() * 1000) })
					:tag("new-mail", { xmlns = xmlns }));
			end
		end
	end
	return 2;
end

-- Lists as they are at start are not new.
for name in lists() do
	seen[dir .. "/" .. name] = state(dir .. "/" .. name);
end
module:add_timer(2, poll);
