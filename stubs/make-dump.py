#!/usr/bin/env python3
"""Stand-in for the player's own game files: writes a made-up dump into a folder.

  disc/PS3_GAME/PARAM.SFO (TITLE_ID, APP_VER 01.00), disc/PS3_GAME/USRDIR/cache/psarc/core.psarc
  <title id>/PARAM.SFO (APP_VER 01.04 unless --app-ver), <title id>/USRDIR/EBOOT.elf (a 64-bit
  big-endian ELF), <title id>/USRDIR/patch/psarc/ with the update parts the launcher checks for
  firmware/libsre.prx with --libsre (an ELF of type 0xFFA4 naming cellSre_Library)

Nothing in it is the game's: its SHA-1s match none the launcher knows, so the EBOOT passes only with
IF2_ALLOW_UNKNOWN_EBOOT=1, and the libsre never passes the firmware check.
"""
import argparse, os, struct

UPDATE_PARTS = ["patch1.psarc_s", "patch3.psarc_s", "patch4.psarc_s", "english_text.psarc"]


def sfo(entries):
    """A PARAM.SFO: header, 16-byte index entries, key table, data table (utf-8 strings, 0x0204)."""
    keys, data, index = b"", b"", b""
    for name, value in entries:
        raw = value.encode() + b"\0"
        size = (len(raw) + 3) & ~3
        index += struct.pack("<HHIII", len(keys), 0x0204, len(raw), size, len(data))
        keys += name.encode() + b"\0"
        data += raw.ljust(size, b"\0")
    keys = keys.ljust((len(keys) + 3) & ~3, b"\0")
    key_start = 20 + len(index)
    return b"\0PSF" + struct.pack("<IIII", 0x0101, key_start, key_start + len(keys), len(entries)) + index + keys + data


def elf(kind, text):
    """A 64-bit big-endian ELF header of the given type, then some text."""
    head = b"\x7fELF\x02\x02\x01\x66" + bytes(8) + struct.pack(">HHI", kind, 0x15, 1)
    return head.ljust(64, b"\0") + text.encode()


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("folder")
    ap.add_argument("--title", default="BCUS98125", help="the disc's and the update's TITLE_ID")
    ap.add_argument("--app-ver", default="01.04", help="the update's APP_VER")
    ap.add_argument("--libsre", action="store_true", help="also write firmware/libsre.prx")
    a = ap.parse_args()
    d = a.folder
    disc = os.path.join(d, "disc", "PS3_GAME")
    write(os.path.join(disc, "PARAM.SFO"), sfo([("APP_VER", "01.00"), ("TITLE", "made-up dump"), ("TITLE_ID", a.title), ("VERSION", "01.00")]))
    write(os.path.join(disc, "USRDIR", "cache", "psarc", "core.psarc"), b"PSAR made-up disc archive\n")
    upd = os.path.join(d, a.title)
    write(os.path.join(upd, "PARAM.SFO"), sfo([("APP_VER", a.app_ver), ("TITLE_ID", a.title), ("VERSION", "01.00")]))
    write(os.path.join(upd, "USRDIR", "EBOOT.elf"), elf(2, "made-up EBOOT for " + os.path.abspath(d)))
    for part in UPDATE_PARTS:
        write(os.path.join(upd, "USRDIR", "patch", "psarc", part), b"PSAR made-up update part\n")
    if a.libsre:
        write(os.path.join(d, "firmware", "libsre.prx"), elf(0xFFA4, "made-up cellSre_Library"))
    print("made-up dump in " + d)


if __name__ == "__main__":
    main()
