/*
 * Runs one Posh instance end to end from managed code. It creates the instance with a console
 * trace callback, loads a module from memory and then from a temporary file, and sets an
 * environment variable, calling a function after each step. It finishes by destroying the instance
 * and printing the status.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using posh;

namespace example
{
    /// <summary>
    /// Stands in for the native caller: every string goes in as an unmanaged pointer, and every
    /// result comes back as CoTaskMem text that is freed through FreeMem.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Receives every trace from the instance; hCPPosh is the handle given to CreatePosh, here
        /// 42, so that value prefixes each printed line.
        /// </summary>
        private static void Trace(IntPtr hCPPosh, int iSeverity, string szMessage)
        {
            Console.WriteLine("[" + hCPPosh + "] " + iSeverity + ": " + szMessage);
        }

        private static void Call(Posh PoshInstance, string szFunction, string szArguments)
        {
            IntPtr ptrFunctionName = Marshal.StringToHGlobalUni(szFunction);
            IntPtr ptrArguments = Marshal.StringToHGlobalUni(szArguments);
            IntPtr ptrResult = IntPtr.Zero;

            // The result pointer starts at zero and is filled through ref; the name and arguments
            // go in as UTF-16, and the result is read back as ANSI text.
            int RetVal = Posh.CallPoshFunction(PoshInstance, ptrFunctionName, ptrArguments, ref ptrResult);
            Console.WriteLine(szFunction + " " + szArguments + " -> status " + RetVal + ", result: " + Marshal.PtrToStringAnsi(ptrResult));

            // PtrToStringAnsi has already copied the text into a managed string, so the result
            // block can be released here before the inputs.
            Posh.FreeMem(ptrResult);
            Marshal.FreeHGlobal(ptrFunctionName);
            Marshal.FreeHGlobal(ptrArguments);
        }

        public static void Main()
        {
            Posh PoshInstance = Posh.CreatePosh(Trace, new IntPtr(42));

            // The module text goes in as ANSI and is freed as soon as SetMemoryModule returns,
            // before Add-Two is ever called.
            IntPtr ptrModuleContent = Marshal.StringToHGlobalAnsi("function Add-Two($a, $b) { $a + $b }");
            Posh.SetMemoryModule(PoshInstance, ptrModuleContent);
            Marshal.FreeHGlobal(ptrModuleContent);
            Call(PoshInstance, "Add-Two", "2 3");
            Call(PoshInstance, "Add-Two", "'posh' '-example'");

            string szModuleName = Path.Combine(Path.GetTempPath(), "PoshExample.psm1");
            File.WriteAllText(szModuleName, "function Get-Greeting($name) { \"Hello, $name\" }");
            IntPtr ptrModuleName = Marshal.StringToHGlobalAnsi(szModuleName);
            Posh.SetModuleName(PoshInstance, ptrModuleName);
            Marshal.FreeHGlobal(ptrModuleName);
            Call(PoshInstance, "Get-Greeting", "world");
            // The temporary file is removed only after Get-Greeting has been called through the
            // module path set just above.
            File.Delete(szModuleName);

            IntPtr ptrUncName = Marshal.StringToHGlobalUni("POSH_EXAMPLE");
            IntPtr ptrUncValue = Marshal.StringToHGlobalUni("set by the caller");
            Posh.SetRuntimeEnvironmentVariable(PoshInstance, ptrUncName, ptrUncValue);
            Marshal.FreeHGlobal(ptrUncName);
            Marshal.FreeHGlobal(ptrUncValue);
            Call(PoshInstance, "Write-Output", "$env:POSH_EXAMPLE");

            Console.WriteLine("DestroyPosh -> status " + Posh.DestroyPosh(PoshInstance));
        }
    }
}
