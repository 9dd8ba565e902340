// Does what a COM caller of ObvoTo.Client does: creates it, handles its two events and asks for a file.
using System;
using System.Threading;

using ObvoTo;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // Either handler sets this, so Main stays alive until one result arrives.
            var done = new ManualResetEvent(false);
            var client = new Client();
            client.ReportSelectionCompleted += path =>
            {
                Console.WriteLine("Selected: " + path);
                done.Set();
            };
            client.ReportSelectionCanceled += () =>
            {
                Console.WriteLine("Canceled");
                done.Set();
            };

            // Waits only when the call returns true; on false Main returns without waiting for
            // either event.
            if (client.ShowSelectFileDialog(args.Length > 0 ? args[0] : "Example"))
                done.WaitOne();
        }
    }
}
