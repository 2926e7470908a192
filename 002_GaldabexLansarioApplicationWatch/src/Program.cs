/*
 * Creates a Worker, starts it after a thirty-second pause, and runs it until a key is pressed.
 */
using System;
using System.Threading;
using Galdabex.Lansario.Application.WatchDog.WatchDog.Business;

namespace Galdabex.Lansario.Application.WatchDog.WatchDogConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Debut");

            var watch = new Worker();
            Thread.Sleep(30000);
            watch.Start();
            // Any key press ends the run; Stop precedes Dispose.
            Console.ReadKey();
            watch.Stop();
            watch.Dispose();
        }
    }
}
