// Stand-in for the game's updater program (ShipHoUpdater.exe), which cannot be had here.
// It updates nothing: it says that it ran, writes ShipHoUpdater.ran beside itself with the
// time it ran, and exits with code 0.

using System;
using System.IO;
using System.Reflection;

public static class ShipHoUpdater
{
    public static int Main()
    {
        // The game starts this as RootPath + "ShipHoUpdater.exe" with a backslash before the
        // name; read backslashes as separators so the folder is the exe's own under Mono too.
        string exe = Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar);
        string marker = Path.Combine(Path.GetDirectoryName(exe), "ShipHoUpdater.ran");
        File.WriteAllText(marker, DateTime.Now.ToString("o") + Environment.NewLine);
        Console.WriteLine("ShipHoUpdater: ran");
        Console.Out.Flush();
        return 0;
    }
}
