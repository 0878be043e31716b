// Example: posts JSON through Tasker.Sender the way its native callers do, handing each string
// over as bytes in unmanaged memory, and prints the HTTP status.
//     mono TaskerSend.exe URL KEY JSON
using System;
using System.Runtime.InteropServices;
using System.Text;
using Tasker;

namespace Examples
{
    static class TaskerSend
    {
        static int Main(string[] args)
        {
            Sender.AddSender(1);
            Native(args[0], (p, n) => Sender.SetURL(1, p, n));
            Native(args[1], (p, n) => Sender.SetAPI(1, p, n));
            int status = 0;
            Native(args[2], (p, n) => status = Sender.Send(1, p, n));
            Console.WriteLine(status);
            return status == 200 ? 0 : 1;
        }

        static void Native(string text, Action<IntPtr, int> use)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            IntPtr memory = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, memory, bytes.Length);
                use(memory, bytes.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }
}
