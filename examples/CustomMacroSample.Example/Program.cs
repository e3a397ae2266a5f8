using CustomMacroSample.EasyAim;
using System;
using System.Windows.Forms;

namespace CustomMacroSample.Example
{
    /// <summary>
    /// The host's part and no more: creates the EasyAim macro, writes what it prints and its
    /// free-trial status to the console, and starts it. Runs until Enter is pressed.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // A console has no message loop to resume the macro's awaits on, so Windows Forms must
            // not install its synchronization context on this thread when the first dialog opens.
            WindowsFormsSynchronizationContext.AutoInstall = false;

            var macro = new Game_Experimental();
            macro.Printed += line => Console.WriteLine("[print]  " + line);
            macro.vm.PropertyChanged += (_, __) => Console.WriteLine("[status] " + macro.vm.FreeTrialStatus);

            macro.Init();

            Console.WriteLine("EasyAim is running. Press Enter to quit.");
            Console.ReadLine();
        }
    }
}
