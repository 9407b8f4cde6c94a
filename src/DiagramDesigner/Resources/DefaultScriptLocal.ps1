# Runs once when the designer's local PowerShell session opens, after the robot's helper assemblies
# are loaded. The console and the completion scripts need nothing more from it.
