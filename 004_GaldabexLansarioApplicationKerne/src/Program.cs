/*
 * Console host for the shared WorkerService instance, which it initializes and starts in service
 * mode. A key loop then lets NumPad1 and NumPad0 act like the systray start and stop, and Enter
 * leaves the loop. A handler on the static Stopping event stops the worker in End mode and waits
 * for a key.
 */
using System;
using Galdabex.Lansario.Kernel.Business;

namespace Galdabex.Lansario.Application.Kernel.Kernel.Console
{
    class Program
    {
        static bool Continue = true;
        static WorkerService worker;
        static void Main(string[] args)
        {
            System.Console.WriteLine("Kernel.Console : Debut");
            System.Console.WriteLine("Kernel.Console : Press NumPad1 to start like the systray");
            System.Console.WriteLine("Kernel.Console : Press NumPad0 to stop like the systray");

            worker = WorkerService.Instance;
            // Subscribed before Init and Start, so a Stopping raised during startup still reaches
            // the handler.
            WorkerService.Stopping += WorkerService_Stopping;

            worker.Init();
            worker.Start(EnumWorkerStarMode.Service);


            while (Continue)
            {
                // Blocks until a key is pressed; keys other than the three handled ones are
                // ignored.
                ConsoleKeyInfo key = System.Console.ReadKey();

                if (key.Key == ConsoleKey.Enter)
                {
                    break;
                }
                else if (key.Key == ConsoleKey.NumPad0)
                {
                    worker.Stop(EnumWorkerStopMode.Exit);
                }
                else if (key.Key == ConsoleKey.NumPad1)
                {
                    worker.Start(EnumWorkerStarMode.Exe);
                }
            }
        }

        static void WorkerService_Stopping(object sender, EventArgs e)
        {
            if (worker != null)
            {
                worker.Stop(EnumWorkerStopMode.End);
            }

            System.Console.WriteLine("Kernel.Console : Fin");
            // Holds the console open so the final message stays visible.
            System.Console.ReadKey();
        }
    }
}
