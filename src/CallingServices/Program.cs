/*
 * Runs the service in a console when started interactively, starting it directly and stopping it
 * on a key press, and otherwise hands it to the Service Control Manager.
 */
using System;
using System.ServiceProcess;
using CallingServices;

namespace CallingServices
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            CallService callService = new CallService();
            string serviceName = "CallService";
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Starting " + serviceName + " from console");
                callService.Start(args);

                Console.WriteLine(serviceName + " is running");
                Console.WriteLine("Press any key to terminal service process...");
                Console.ReadKey();

                Console.WriteLine("\nStopping " + serviceName);
                // ServiceBase.Stop runs OnStop, so the console path goes through the same
                // Terminate teardown as the service.
                callService.Stop();
                Console.WriteLine(serviceName + " has been successfully stopped");
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { callService });
            }
        }
    }
}
