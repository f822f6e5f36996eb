#!/usr/bin/env python3
"""Stand-in for the outside agent's plugin registration, which normally sends each
PluginRegister file to the server and writes the plugin key it gets back into PluginDetails.txt.

For each monitoring/bin/PluginRegister/<name>.txt whose payload is JSON, it gives the
PluginDetails entry <name> a plugin key (when it has none) and status "0" (registered), then
deletes the register file. The plugin service schedules only entries in status "0"; it reads
PluginDetails.txt again when the PluginDetails folder changes, which the rename below does.
The service also writes PluginDetails.txt from memory and may overwrite the change: with
--watch this keeps running (every 5 s) and puts it back, as the agent beside the service would.

Usage: python3 stubs/AgentRegister/register.py <installDir> [--watch]
"""
import glob, json, os, sys, time, uuid

monitoring = os.path.join(sys.argv[1], "monitoring")
details_path = os.path.join(monitoring, "Plugins", "PluginDetails", "PluginDetails.txt")
registered = {}  # name -> plugin key


def register_once():
    with open(details_path, encoding="utf-16") as f:
        details = json.load(f)
    for path in glob.glob(os.path.join(monitoring, "bin", "PluginRegister", "*.txt")):
        name = os.path.basename(path)[:-4]
        with open(path, encoding="utf-16-le") as f:
            payload = f.read()
        try:
            json.loads(payload)
        except ValueError:
            continue
        if name in details and name not in registered:
            key = details[name].get("pluginkey", "NULL")
            registered[name] = key if key != "NULL" else uuid.uuid4().hex[:12]
            print(name + ": registered with key " + registered[name], flush=True)
        os.remove(path)
    changed = False
    for name, key in registered.items():
        entry = details.get(name)
        if entry is not None and (entry.get("pluginkey") != key or entry.get("status") != "0"):
            entry["pluginkey"], entry["status"] = key, "0"
            changed = True
    if changed:
        with open(details_path + ".new", "w", encoding="utf-16") as f:
            json.dump(details, f)
        os.replace(details_path + ".new", details_path)


watch = "--watch" in sys.argv
while True:
    try:
        register_once()
    except (OSError, ValueError) as e:  # no details file yet, or the service is writing it
        if not watch:
            raise
        print(e, flush=True)
    if not watch:
        break
    time.sleep(5)
