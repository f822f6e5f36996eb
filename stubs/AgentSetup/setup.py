#!/usr/bin/env python3
"""Stand-in for the outside agent's install step, which normally creates what the agent's
services read at start: the install folder, the agent's registry values, the one-time
plugin key file (monitoring/conf/script-output/conf.txt), and for the app-monitoring service the
app lists (monitoring/Apps/, from Apps/ here: APPDetails.txt lists WINBACKUP and ORACLE,
AppConfDetails.txt the Oracle instance's connection) and stubs/WindowsBackup's script.

The registry values go to the private Mono registry named by MONO_REGISTRY_PATH (Mono keeps
HKEY_LOCAL_MACHINE in <MONO_REGISTRY_PATH>/LocalMachine/<lower-case key path>/values.xml).

The plugin service consumes the key file at each start, so run this again before each start: it
keeps the registry and info.config values already there (the same agent key gives the same plugin key, so
configs encrypted before stay readable) and writes the key file again.

Usage: MONO_REGISTRY_PATH=<dir> python3 stubs/AgentSetup/setup.py <installDir> [options]
  --reg  Key\\Name=value   add or change a registry value; Key is relative to the agent key
                          ("" for the agent key itself, e.g. \\AgentLogLevel=3)
  --info name=value       add or change a value of monitoring/bin/Pluginbin/info.config
To add values for another service, add them to REGISTRY below.
"""
import json, os, secrets, shutil, sys
import xml.etree.ElementTree as ET

# 64-bit Mono: DotNetAgent.Util.ProcessUtility.Is64BitProcess picks the Wow6432Node key.
AGENT_KEY = r"SOFTWARE\Wow6432Node\WelreRel\EvsavoWindowsAgent"

# Registry values, by key relative to AGENT_KEY. "{install}" is the install dir (ends with /).
REGISTRY = {
    "": {
        "AgentInstallDir": "{install}",
        "AgentLogLevel": "1",           # 3 or more writes the plugin service's debug lines, 4 008's
    },
    "Monitoring": {
        "MonitoringAgentKey": "{agentkey}",
        "PluginDCInterval": "300",      # seconds between plugin data collections
        "PluginMaxthread": "5",
        "PluginPowershell7": "FALSE",   # TRUE runs .ps1 plugins with pwsh.exe, else powershell.exe
        "PluginOutputRedirect": "FALSE",
        "PreviousTimeDiff": "0",
        "AppDCInterval": "300",         # seconds between app polls (app-monitoring service)
    },
}

# monitoring/bin/Pluginbin/info.config (UTF-16): plugin limits and timeouts in seconds.
INFO = {"maxplugins": 50, "scripttimeout": 30, "dlltimeout": 30, "DisablePlugin": "NO"}

FOLDERS = ["Plugins", "bin/PluginRegister", "bin/PluginData", "bin/Pluginbin/x64", "bin/Pluginbin/x86",
           "bin/WinCommunicationExtBin", "conf/script-output", "conf/pluginconf", "logs/Details",
           "Apps", "bin/AppData", "bin/DBData", "bin/AppBin", "conf/scripts"]


def read_values(regroot, key):
    path = os.path.join(regroot, "LocalMachine", *key.lower().split("\\"), "values.xml")
    return {v.get("name"): v.text for v in ET.parse(path).getroot()} if os.path.exists(path) else {}


def write_values(regroot, key, values):
    folder = os.path.join(regroot, "LocalMachine", *key.lower().split("\\"))
    os.makedirs(folder, exist_ok=True)
    path = os.path.join(folder, "values.xml")
    root = ET.parse(path).getroot() if os.path.exists(path) else ET.Element("values")
    for name, value in values.items():
        for old in [v for v in root if v.get("name") == name]:
            root.remove(old)
        item = ET.SubElement(root, "value", name=name, type="int" if isinstance(value, int) else "string")
        item.text = str(value)
    ET.ElementTree(root).write(path)


def main(argv):
    regroot = os.environ.get("MONO_REGISTRY_PATH")
    if len(argv) < 1 or not regroot:
        sys.exit(__doc__)
    install = os.path.abspath(argv[0]) + "/"
    args = argv[1:]
    overrides, info = {}, {}
    while args:
        option, setting = args[0], args[1]
        name, value = setting.split("=", 1)
        if option == "--reg":
            key, name = name.rsplit("\\", 1)
            overrides.setdefault(key, {})[name] = value
        else:
            info[name] = int(value) if value.isdigit() else value
        args = args[2:]

    monitoring = os.path.join(install, "monitoring")
    for folder in FOLDERS:
        os.makedirs(os.path.join(monitoring, folder), exist_ok=True)
    # Windows paths are not case sensitive; the code writes both Monitoring\ and monitoring\.
    if not os.path.lexists(os.path.join(install, "Monitoring")):
        os.symlink("monitoring", os.path.join(install, "Monitoring"))
    info_path = os.path.join(monitoring, "bin/Pluginbin/info.config")
    if os.path.exists(info_path):
        with open(info_path, encoding="utf-16") as f:
            info = dict(json.load(f), **info)
    with open(info_path, "w", encoding="utf-16") as f:
        f.write(json.dumps(dict(INFO, **info)))
    helper = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "AgentHelper")
    for name in os.listdir(helper):
        shutil.copy(os.path.join(helper, name), os.path.join(monitoring, "bin/WinCommunicationExtBin", name))

    # The app-monitoring service: the app lists the agent writes (UTF-16) and its scripts.
    stubs = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..")
    for name in os.listdir(os.path.join(stubs, "AgentSetup", "Apps")):
        with open(os.path.join(stubs, "AgentSetup", "Apps", name)) as f:
            text = f.read()
        with open(os.path.join(monitoring, "Apps", name), "w", encoding="utf-16-le") as f:
            f.write(text)
    for name in os.listdir(os.path.join(stubs, "WindowsBackup")):
        shutil.copy(os.path.join(stubs, "WindowsBackup", name), os.path.join(monitoring, "conf/scripts", name))

    fill = {"install": install, "agentkey": secrets.token_hex(16)}
    for key in set(REGISTRY) | set(overrides):
        full = AGENT_KEY + ("\\" + key if key else "")
        present = read_values(regroot, full)
        values = {n: v.format(**fill) if isinstance(v, str) else v for n, v in REGISTRY.get(key, {}).items()}
        values = {n: v for n, v in values.items() if n not in present}
        values.update(overrides.get(key, {}))
        write_values(regroot, full, values)
    # the one-time plugin key (the service reads it and deletes it)
    with open(os.path.join(monitoring, "conf/script-output/conf.txt"), "w") as f:
        f.write(read_values(regroot, AGENT_KEY + "\\Monitoring")["MonitoringAgentKey"])
    print("agent set up in " + install + ", registry in " + regroot)


if __name__ == "__main__":
    main(sys.argv[1:])
