#!/usr/bin/env bash
# Stand-in for the system font "Arial", which Linux machines lack and which TextImageGenerator asks
# for by name (the fallback family and the debug label). It copies DejaVu Sans regular, bold and
# oblique with their family name set to "Arial" into /usr/local/share/fonts, a folder that
# SixLabors.Fonts scans. It does nothing when the three files are already there. Run it as root.
set -euo pipefail
dir=/usr/local/share/fonts
if [ -f "$dir/Arial.ttf" ] && [ -f "$dir/Arial-Bold.ttf" ] && [ -f "$dir/Arial-Italic.ttf" ]; then
    exit 0
fi
if [ ! -f /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ] || ! /usr/bin/python3 -c 'import fontTools' 2>/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq fonts-dejavu-core python3-fonttools >/dev/null
fi
mkdir -p "$dir"
/usr/bin/python3 - "$dir" <<'PY'
import sys
from fontTools.ttLib import TTFont

src = "/usr/share/fonts/truetype/dejavu/"
for source, target, style in [("DejaVuSans.ttf", "Arial.ttf", "Regular"),
                              ("DejaVuSans-Bold.ttf", "Arial-Bold.ttf", "Bold"),
                              ("DejaVuSans-Oblique.ttf", "Arial-Italic.ttf", "Italic")]:
    font = TTFont(src + source)
    names = font["name"]
    # Drop the typographic family and subfamily names (16, 17), so readers take these ones.
    names.names = [n for n in names.names if n.nameID not in (16, 17)]
    full = "Arial" if style == "Regular" else "Arial " + style
    for name_id, value in [(1, "Arial"), (2, style), (4, full), (6, full.replace(" ", "-"))]:
        names.setName(value, name_id, 3, 1, 0x409)
        names.setName(value, name_id, 1, 0, 0)
    font.save(sys.argv[1] + "/" + target)
PY
