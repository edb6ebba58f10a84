// Does the launcher's part of a game update: brings the folder given to the signed release before
// the game starts, through UpdateEngine.PrepareForLaunchAsync.
using System;
using System.Diagnostics;
using System.Threading;

namespace Evlenia
{
    public static class Example
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: Example.exe <game-folder>"); return 2; }
            try
            {
                using (var engine = new UpdateEngine(args[0], UpdateEngine.ReadResource("updates-public-key.xml")))
                {
                    ReleaseManifest release = engine.PrepareForLaunchAsync(GameRunning, new Printer(), CancellationToken.None).GetAwaiter().GetResult();
                    Console.WriteLine("release {0}, generation {1}", release.release, release.generation);
                    return 0;
                }
            }
            catch (UpdateFailure failure) { Console.WriteLine("update failed: {0}", failure.Code); return 1; }
        }

        static bool GameRunning()
        {
            Process[] running = Process.GetProcessesByName("Main");
            foreach (Process p in running) p.Dispose();
            return running.Length > 0;
        }

        // Prints each report as it comes; Progress<T> would post them to the thread pool.
        sealed class Printer : IProgress<UpdateProgress>
        {
            public void Report(UpdateProgress p)
            {
                Console.WriteLine("{0,-9} {1,5:0.0}% {2} {3}/{4} {5}/{6} bytes", p.phase, p.percent, p.file, p.completed, p.total, p.bytes, p.totalBytes);
            }
        }
    }
}
