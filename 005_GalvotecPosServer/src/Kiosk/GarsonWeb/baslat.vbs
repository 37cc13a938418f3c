' Desktop shortcut target: starts baslat.ps1 for the app named on the command line, with no console window.
Set shell = CreateObject("WScript.Shell")
root = CreateObject("Scripting.FileSystemObject").GetParentFolderName(WScript.ScriptFullName)
shell.Run "powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File """ & root & "\baslat.ps1"" " & WScript.Arguments(0), 0, False
