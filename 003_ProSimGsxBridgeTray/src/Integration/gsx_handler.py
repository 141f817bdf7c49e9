# ProSim GSX Bridge handler for GSX, the aircraft handler, which loads this file from the ProSim
# B738 aircraft folder beside gsx.cfg. It tells the bridge on this machine what happens: a door
# opening or closing, ground power switching, and a heartbeat with the handler's state and a
# counter that advances while it works. The door codes in gsx.cfg call toggle_door.
# Python standard library only.
import os
import threading
import time
import urllib.error
import urllib.parse
import urllib.request

BRIDGE_ADDRESS = os.environ.get("PROSIM_GSX_BRIDGE", "http://127.0.0.1:8765")
HEARTBEAT_SECONDS = 20
# The state names of the bridge's handler-status protocol.
STATES = ("STARTUP", "GROUND", "AIRBORNE_CANDIDATE", "DORMANT", "LANDING_CANDIDATE", "DISENGAGED")

_doors = {}
_state = "STARTUP"
_progress = 0
_lock = threading.Lock()


def _get(path, **query):
    """Sends one GET to the bridge; returns the HTTP status, or None when the bridge is not reachable."""
    url = BRIDGE_ADDRESS + path + "?" + urllib.parse.urlencode(query)
    try:
        with urllib.request.urlopen(url, timeout=3) as response:
            return response.status
    except urllib.error.HTTPError as error:
        return error.code
    except (urllib.error.URLError, OSError):
        return None


def set_door(door, is_open):
    _doors[door] = bool(is_open)
    return _get("/setdoor", door=door, value=1 if is_open else 0)


def toggle_door(door):
    return set_door(door, not _doors.get(door, False))


def set_ground_power(active):
    return _get("/set-ground-power", active="true" if active else "false")


def set_state(state):
    global _state
    if state not in STATES:
        raise ValueError("unknown handler state: " + state)
    _state = state
    return heartbeat()


def heartbeat():
    global _progress
    with _lock:
        _progress += 1
        return _get("/handler-status", state=_state, progress=_progress)


def _monitor():
    while True:
        heartbeat()
        time.sleep(HEARTBEAT_SECONDS)


threading.Thread(target=_monitor, name="gsx-bridge-heartbeat", daemon=True).start()
