#!/usr/bin/env python3
# Makes the C# Resource class from the app's resources: aapt compiles Resources/ and the manifest into R.java,
# which is turned into Resource.designer.cs (R.layout -> Resource.Layout, R.dimen -> Resource.Dimension, ...).
# aapt accepts only lower-case file names, so files are copied under lower-case names and their fields keep
# the spelling of the file name (Resources/layout/HUD.xml -> Resource.Layout.HUD).
# Usage: GenerateResource.py <project dir> <work dir> <output .cs> <framework-res.apk> <namespace>
import os
import re
import shutil
import subprocess
import sys

project, work, output, framework, namespace = sys.argv[1:6]
res = os.path.join(work, "res")
gen = os.path.join(work, "gen")
shutil.rmtree(work, ignore_errors=True)

original = {}
for folder in sorted(os.listdir(os.path.join(project, "Resources"))):
    source = os.path.join(project, "Resources", folder)
    os.makedirs(os.path.join(res, folder))
    kind = folder.split("-")[0]
    for name in sorted(os.listdir(source)):
        target = name if kind == "values" else name.lower()
        shutil.copyfile(os.path.join(source, name), os.path.join(res, folder, target))
        original[(kind, target.split(".")[0])] = name.split(".")[0]

os.makedirs(gen)
subprocess.run(["aapt", "package", "-m", "-J", gen, "-M", os.path.join(project, "Properties", "AndroidManifest.xml"),
                "-S", res, "-I", framework], check=True)
java = [os.path.join(d, f) for d, _, files in os.walk(gen) for f in files if f == "R.java"][0]
with open(java) as f:
    text = f.read()

names = {"anim": "Animation", "attr": "Attribute", "bool": "Boolean", "dimen": "Dimension"}
lines = ["// Generated at build from R.java by GenerateResource.py; not tracked.",
         "namespace _Microsoft.Android.Resource.Designer",
         "{",
         "    public partial class ResourceConstant",
         "    {"]
for kind, body in re.findall(r"public static final class (\w+) \{(.*?)\n    \}", text, re.S):
    lines.append("        public partial class " + names.get(kind, kind[0].upper() + kind[1:]))
    lines.append("        {")
    for array, name, value in re.findall(r"public static final int(\[\])? (\w+)\s*=\s*(\{.*?\}|[^;]+);", body, re.S):
        name = original.get((kind, name), name)
        if array:
            value = "new int[] { " + ", ".join(re.findall(r"0x[0-9a-fA-F]+", value)) + " }"
            lines.append("            public static readonly int[] " + name + " = " + value + ";")
        else:
            lines.append("            public const int " + name + " = " + value.strip() + ";")
    lines.append("        }")
lines += ["    }", "}", "",
          "namespace " + namespace,
          "{",
          "    public partial class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant",
          "    {",
          "    }",
          "}", ""]
os.makedirs(os.path.dirname(output) or ".", exist_ok=True)
with open(output, "w") as f:
    f.write("\n".join(lines))
