#!/usr/bin/env python3
# Stand-in for the game's server-side content: writes a data folder for stubs/Server (JSON replies
# and downloadable files) from the small inputs beside this script. Sizes and MD5s are computed.
import argparse
import hashlib
import json
import os
import shutil
import struct
import subprocess
import sys
import tempfile
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))


def md5_of(data):
    return hashlib.md5(data).hexdigest()


def md5_of_file(path):
    with open(path, "rb") as f:
        return md5_of(f.read())


def write_bytes(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def write_reply(out_dir, api_path, data):
    """The launcher POSTs to api_path; the server answers <out_dir><api_path>.json."""
    body = {"code": 200, "msg": "", "data": data}
    text = json.dumps(body, indent=2, ensure_ascii=False) + "\n"
    write_bytes(os.path.join(out_dir, api_path.lstrip("/") + ".json"), text.encode("utf-8"))


def png_solid(width, height, rgb):
    def chunk(kind, payload):
        return (struct.pack(">I", len(payload)) + kind + payload
                + struct.pack(">I", zlib.crc32(kind + payload) & 0xFFFFFFFF))
    row = b"\x00" + bytes(rgb) * width
    header = struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header)
            + chunk(b"IDAT", zlib.compress(row * height, 9)) + chunk(b"IEND", b""))


def find_tool(*names):
    for name in names:
        path = shutil.which(name)
        if path:
            return path
    sys.exit("make_sample.py: none of %s found (Debian: 7zip / mono-complete)" % ", ".join(names))


def build_game(staging, version, filler_kb):
    """Game.exe compiled from game/Game.cs, the data files, data/version.txt and, when asked,
    data/filler.bin: filler_kb KiB of bytes that do not compress, so a download takes a while."""
    mcs = find_tool("mcs")
    os.makedirs(staging, exist_ok=True)
    subprocess.run([mcs, "-nologo", "-out:" + os.path.join(staging, "Game.exe"),
                    os.path.join(HERE, "game", "Game.cs")], check=True)
    shutil.copytree(os.path.join(HERE, "game", "data"), os.path.join(staging, "data"), dirs_exist_ok=True)
    write_bytes(os.path.join(staging, "data", "version.txt"), (version + "\n").encode("utf-8"))
    if filler_kb > 0:
        blocks, block = [], version.encode("utf-8")
        for _ in range(filler_kb * 32):
            block = hashlib.sha256(block).digest()
            blocks.append(block)
        write_bytes(os.path.join(staging, "data", "filler.bin"), b"".join(blocks))
    files = []
    for root, _, names in os.walk(staging):
        for name in names:
            full = os.path.join(root, name)
            files.append(os.path.relpath(full, staging).replace(os.sep, "/"))
    return sorted(files)


def pack_zip_parts(staging, files, files_dir, host, version):
    """Two whole 7z archives, each holding part of the game, named with their sizes."""
    seven = find_tool("7zz", "7z")
    total = sum(os.path.getsize(os.path.join(staging, f)) for f in files)
    parts = [[f for f in files if "/" not in f], [f for f in files if "/" in f]]
    archives = []
    for number, part in enumerate(parts, start=1):
        origin = sum(os.path.getsize(os.path.join(staging, f)) for f in part)
        temp = os.path.join(files_dir, "game_%s_p%d.7z.partial" % (version, number))
        if os.path.exists(temp):
            os.remove(temp)
        subprocess.run([seven, "a", "-t7z", "-bd", "-y", temp] + part, cwd=staging, check=True,
                       stdout=subprocess.DEVNULL)
        size = os.path.getsize(temp)
        name = "game_%s_p%d_size_%d_origin_%d_total_%d.7z" % (version, number, size, origin, total)
        os.replace(temp, os.path.join(files_dir, name))
        archives.append({"name": name, "size": size, "origin": origin, "files": part})
    package = {
        "downloadType": 0,
        "packageUrls": [host + "/files/" + a["name"] for a in archives],
        "packageSize": sum(a["size"] for a in archives),
        "packageRealSize": total,
        "packageJson": "",
        "packageMd5": "",
    }
    return package, archives


def write_file_list(staging, files, files_dir, host, version):
    """The game's files under files/game_<version>/ and their list files/files_<md5>.json."""
    game_dir = os.path.join(files_dir, "game_" + version)
    if os.path.isdir(game_dir):
        shutil.rmtree(game_dir)
    shutil.copytree(staging, game_dir)
    entries = []
    for number, rel in enumerate(files, start=1):
        path = os.path.join(staging, rel)
        entries.append({"id": number, "dest": "/" + rel, "md5": md5_of_file(path),
                        "size": os.path.getsize(path)})
    total = sum(e["size"] for e in entries)
    listing = {"packedhost": host + "/files/game_" + version, "fileTotalSize": total,
               "gameVersion": version, "smallFilesInfo": entries}
    data = (json.dumps(listing, indent=2) + "\n").encode("utf-8")
    digest = md5_of(data)
    name = "files_%s.json" % digest
    write_bytes(os.path.join(files_dir, name), data)
    url = host + "/files/" + name
    package = {
        "downloadType": 1,
        "packageUrls": [url],
        "packageSize": total,
        "packageRealSize": total,
        "packageJson": url,
        "packageMd5": digest,
    }
    return package, name, entries


def main():
    parser = argparse.ArgumentParser(description="Write sample data for the stand-in server.")
    parser.add_argument("out_dir")
    parser.add_argument("--host", required=True, help="e.g. http://127.0.0.1:8787")
    parser.add_argument("--game-version", default="1.0.0")
    parser.add_argument("--launcher-version", default="9.9.9")
    parser.add_argument("--package", choices=["zip", "files"], default="zip")
    parser.add_argument("--notice-id", type=int, default=1)
    parser.add_argument("--filler-kb", type=int, default=0, help="add data/filler.bin of this many KiB")
    args = parser.parse_args()

    host = args.host.rstrip("/")
    out_dir = os.path.abspath(args.out_dir)
    files_dir = os.path.join(out_dir, "files")
    os.makedirs(files_dir, exist_ok=True)
    version = args.game_version

    # Launcher version reply and the "installer" it points at.
    setup = ("Stand-in launcher installer, version %s.\n" % args.launcher_version).encode("utf-8")
    write_bytes(os.path.join(files_dir, "launcher_setup.txt"), setup)
    write_reply(out_dir, "/pc/launcher/version", {
        "latestVersion": args.launcher_version,
        "downloadUrl": host + "/files/launcher_setup.txt",
        "mainUrl": host + "/files/event.html",
        "updateMessage": "Launcher %s is available." % args.launcher_version,
    })

    # Background video (named by its MD5) and the event page.
    with open(os.path.join(HERE, "media", "bg_video.txt"), "rb") as f:
        video = f.read()
    video_name = "bg_%s.mp4" % md5_of(video)
    write_bytes(os.path.join(files_dir, video_name), video)
    shutil.copyfile(os.path.join(HERE, "media", "event.html"), os.path.join(files_dir, "event.html"))
    write_reply(out_dir, "/activity/pc/launcher/base-info", {
        "versionVideoUrl": host + "/files/" + video_name,
        "isShowBgVideo": True,
        "h5eventUrl": host + "/files/event.html",
    })

    # Notice with a banner whose colour changes with the notice id.
    notice = args.notice_id
    colour = ((40 + notice * 70) % 256, (90 + notice * 40) % 256, (160 + notice * 25) % 256)
    banner = png_solid(460, 230, colour)
    banner_name = "banner_%d.png" % notice
    write_bytes(os.path.join(files_dir, banner_name), banner)
    write_reply(out_dir, "/activity/pc/launcher/notification", {
        "messageId": notice,
        "title": "Sample notice %d" % notice,
        "content": "Notice %d from the stand-in activity host." % notice,
        "bannerUrl": host + "/files/" + banner_name,
        "linkUrl": host + "/files/event.html",
    })

    # Game version reply.
    write_reply(out_dir, "/diff-update/version", {
        "latestVersion": version,
        "forceUpdate": True,
        "updateMessage": "Game %s is available." % version,
    })

    # The game, packed both ways; resource.json answers with the chosen one.
    staging = tempfile.mkdtemp(prefix="sample_game_")
    try:
        files = build_game(staging, version, args.filler_kb)
        zip_package, archives = pack_zip_parts(staging, files, files_dir, host, version)
        files_package, list_name, entries = write_file_list(staging, files, files_dir, host, version)
    finally:
        shutil.rmtree(staging, ignore_errors=True)

    def resource(package):
        return {"targetVersion": version, "localgameVersion": "", "latestGameVersion": version,
                "forceUpdate": True, "fullPackage": package, "diffPackage": None}

    write_reply(out_dir, "/diff-update/resource.zip", resource(zip_package))
    write_reply(out_dir, "/diff-update/resource.files", resource(files_package))
    chosen = zip_package if args.package == "zip" else files_package
    write_reply(out_dir, "/diff-update/resource", resource(chosen))

    print("sample data in %s for %s" % (out_dir, host))
    print("  launcher version %s -> files/launcher_setup.txt (%d bytes)" % (args.launcher_version, len(setup)))
    print("  video files/%s (%d bytes), event page files/event.html" % (video_name, len(video)))
    print("  notice %d, banner files/%s (460x230, %d bytes)" % (notice, banner_name, len(banner)))
    print("  game %s: %s" % (version, ", ".join("%s (%d bytes, md5 %s)" % (e["dest"], e["size"], e["md5"]) for e in entries)))
    for a in archives:
        print("  zip part files/%s: %s" % (a["name"], ", ".join(a["files"])))
    print("  zip package: packageSize %d, packageRealSize %d" % (zip_package["packageSize"], zip_package["packageRealSize"]))
    print("  file list files/%s (packageMd5 %s), files under files/game_%s/, size %d"
          % (list_name, files_package["packageMd5"], version, files_package["packageSize"]))
    print("  diff-update/resource.json answers the %s package (resource.zip.json / resource.files.json hold both)"
          % args.package)


if __name__ == "__main__":
    main()
