/*
 * Stand-in for the Java runtime and the game client (not Java, not the game): the published
 * runtime zip carries it as bin/javaw.exe. Started as GameRunner starts Java, it checks that it
 * was given the client jar in its working folder, keeps the jar open as a running client does,
 * reports the name, whether a play token came and the server from Cache/ip.txt, stays for
 * JAVAW_STANDIN_SECONDS seconds when that is set, and exits.
 */
using System;
using System.IO;

namespace JavawStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || args[0] != "-jar" || !File.Exists(args[1]))
        {
            Console.Error.WriteLine("javaw stand-in: not started on the client jar: " + string.Join(" ", args));
            return 2;
        }
        using var jar = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.Read);
        var ip = Path.Combine("Cache", "ip.txt");
        var server = File.Exists(ip) ? File.ReadAllText(ip).Trim() : "none";
        Console.WriteLine($"client {args[1]} name={(args.Length > 3 ? args[2] : "-")} token={(args.Length > 3 ? "yes" : "no")} server={server}");
        if (int.TryParse(Environment.GetEnvironmentVariable("JAVAW_STANDIN_SECONDS"), out var seconds))
            System.Threading.Thread.Sleep(seconds * 1000);
        Console.WriteLine("client exits");
        return 0;
    }
}
