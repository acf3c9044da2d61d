// Stand-in for the game (a host program that is not to be had here): writes its command line to
// launch-args.txt in its working folder and stays running until closed, at most a minute.
using System;
using System.IO;
using System.Threading;

namespace Dalsatra.Game
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            File.WriteAllText("launch-args.txt", Environment.CommandLine);
            Thread.Sleep(TimeSpan.FromMinutes(1));
        }
    }
}
