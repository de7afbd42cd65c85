// Stand-in for the Signal Studio shell: the program's start (see Shell.cs).
using System;
using System.Linq;

namespace SignalStudio.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                var shell = new Shell(AppDomain.CurrentDomain.BaseDirectory);
                shell.Log.WriteLine("Applications: " + string.Join(", ", shell.Manager.Applications.Select(x => x.GetType().Name)));
                shell.Run(args);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine((e.InnerException ?? e).Message);
                return 1;
            }
        }
    }
}
