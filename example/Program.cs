// The host example's entry point: starts the game with the mod, then runs frames continuously and
// carries out each line typed on standard input between frames, until "quit".
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

public static class Program
{
    public static int Main(string[] args)
    {
        GameHost host = GameHost.FromArgs(args);
        if (host.Vanilla)
            host.Start();
        else
            host.Start(typeof(OneMapToRuleThemAll.Plugin).Assembly);

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = System.Console.ReadLine()) != null) lines.Add(line);
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        while (true)
        {
            while (lines.TryTake(out string line))
                if (!host.Execute(line)) { host.Frame(); return 0; }
            host.Frame();
            int sleep = (int)(GameHost.FrameSeconds * 1000 - clock.ElapsedMilliseconds);
            if (sleep > 0) Thread.Sleep(sleep);
            clock.Restart();
        }
    }
}
