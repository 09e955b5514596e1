/*
 * Dispatches on the first command-line argument, which defaults to "help": it prints the version,
 * prints usage, or builds a Service from three paths and runs it. Any other command does nothing.
 */
using System;
using splg;

public class Program
{
    static void Main(string[] args)
    {
        string cmd = args.Length > 0 ? args[0] : "help";

        if (cmd == "version")
        {
            Console.Out.WriteLine(splg.Version.Get());
        }
        else if (cmd == "start")
        {
            Service service = new Service (args[1], args[2], args[3]);
            // Hostname, port and backlog are applied only when all three are given. With five or
            // six arguments they are ignored and the Service defaults stay.
            if (args.Length >= 7)
            {
                service.SetHostname(args[4]);
                service.SetPort(int.Parse(args[5]));
                service.SetBacklog(int.Parse(args[6]));
            }
            service.Run();
        }
        else if (cmd == "help")
        {
            Console.Out.WriteLine("service <cmd> [<arg> ...]");
            Console.Out.WriteLine("  version");
            Console.Out.WriteLine("    - Displays the version of the module");
            Console.Out.WriteLine("  start <licfile> <defdir> <sldir> [<hostname> <port> <backlog>]");
            Console.Out.WriteLine("    - Starts the REST interface of the grouper");
        }
    }
}
