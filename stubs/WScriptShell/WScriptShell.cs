// Stand-in for the Windows shell's WScript.Shell COM object, which this machine lacks. Setup makes
// it through Interaction.CreateObject("WScript.Shell"); its shortcut writes the target, arguments,
// working folder, description and icon into the .lnk file as text, one "Name=value" line each.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public WScriptShortcut CreateShortcut(string path) => new(path);
}

public sealed class WScriptShortcut(string path)
{
    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconLocation { get; set; } = "";

    public void Save() => File.WriteAllLines(path,
    [
        "TargetPath=" + TargetPath,
        "Arguments=" + Arguments,
        "WorkingDirectory=" + WorkingDirectory,
        "Description=" + Description,
        "IconLocation=" + IconLocation,
    ]);
}
