/*
 * Entry point that parses the arguments, runs report creation and maps the outcome to an exit
 * code: -1 for bad arguments, 1 when stopped on request, -2 when Create throws, otherwise 0. A
 * WM_CLOSE to the hidden message window or Ctrl+C sets creater.Abort.
 */
using System;

using RenleZa;

namespace CalraRa
{
  partial class Program
  {
    private const int WM_CLOSE = 0x10;

    static int Main(string[] args)
    {
      Property property = new Property();
      if (!property.ParseArgument(args))
      {
        Console.WriteLine(property.LastErrorMessage);
        Console.WriteLine(Properties.Resources.USAGE);
        return -1;
      }

      ReportCreater creater = new ReportCreater(property);
      MessageEvents.WatchMessage(WM_CLOSE);
      // Runs on the captured synchronization context; it only raises the flag.
      MessageEvents.MessageReceived += delegate(object sender, MessageReceivedEventArgs eventargs) 
      {
        Console.WriteLine(Properties.Resources.MSG_BEGIN_ABORT);
        creater.Abort = true;
      };
      // Cancel stays false, so the process ends once this handler returns; it blocks on
      // WaitForFinished before returning.
      Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs eventargs)
      {
        Console.WriteLine(Properties.Resources.MSG_BEGIN_ABORT);
        creater.Abort = true;
        creater.WaitForFinished();
        System.Environment.ExitCode = 1;
      };

      try
      {
        // A false result with Abort unset falls through to 0.
        if (!creater.Create() && creater.Abort)
        {
          Console.WriteLine(Properties.Resources.MSG_END_ABORT);
          return 1;
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        return -2;
      }

      return 0;
    }
  }
}
