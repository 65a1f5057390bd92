#!/usr/bin/env python3
"""Stand-in for Adobe Premiere Pro with the FX Search panel open.

It starts FXSearchHelper as the panel does and answers its lines: REFRESH writes the effects of
stubs/premiere-effects.txt to the helper's effects.txt and answers RELOAD; APPLY<TAB>TYPE<TAB>NAME
applies the effect to the timeline's selected clips (--clips N) and answers RESULT<TAB>ok|err<TAB>TEXT.
"""
import argparse
import os
import signal
import subprocess
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
HELPER = os.path.join(HERE, "..", "src", "FXSearch", "bin", "Debug", "net48", "FXSearchHelper.exe")


def answer(parts, effects, clips):
    if parts[0] == "REFRESH":
        base = os.environ.get("APPDATA") or os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config")
        folder = os.path.join(base, "FXSearch")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, "effects.txt"), "w", encoding="utf-8") as f:
            f.writelines(kind + "\t" + name + "\n" for kind, name in effects)
        return "RELOAD"
    if parts[0] == "APPLY" and len(parts) == 3:
        name = parts[2]
        if clips == 0:
            result = "err\tNo clips selected"
        elif (parts[1], name) in effects:
            result = "ok\t%s applied to %d clip%s" % (name, clips, "" if clips == 1 else "s")
        else:
            result = "err\tEffect not found: " + name
        print("apply %s %s: %s" % (parts[1], name, result.replace("\t", " ")), file=sys.stderr, flush=True)
        return "RESULT\t" + result
    return None


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--clips", type=int, default=1, help="clips selected on the timeline (default 1)")
    clips = parser.parse_args().clips
    with open(os.path.join(HERE, "premiere-effects.txt"), encoding="utf-8") as f:
        effects = [tuple(line.rstrip("\n").split("\t", 1)) for line in f if "\t" in line]

    env = dict(os.environ, FXSEARCH_ANYAPP="1")
    command = [HELPER]
    if os.name != "nt":
        command.insert(0, "mono")
        env["LD_LIBRARY_PATH"] = os.pathsep.join(filter(None, [os.path.join(HERE, "user32"), env.get("LD_LIBRARY_PATH")]))
    helper = subprocess.Popen(command, stdin=subprocess.PIPE, stdout=subprocess.PIPE, env=env,
                              text=True, encoding="utf-8", bufsize=1)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        for line in helper.stdout:
            reply = answer(line.rstrip("\r\n").split("\t"), effects, clips)
            if reply:
                helper.stdin.write(reply + "\n")
                helper.stdin.flush()
    except KeyboardInterrupt:
        pass
    finally:
        if helper.poll() is None:
            helper.terminate()
            helper.wait()


if __name__ == "__main__":
    main()
