/*
 * Hosts one PowerShell session per Posh instance for a native caller, which passes in strings as
 * raw pointers and gets back int status codes: 0 for success, an HRESULT from the exception on
 * failure, or -1 when the call's output signals false or the call yields nothing. A caller creates
 * an instance with CreatePosh, optionally sets a module path and in-memory module text, calls
 * CallPoshFunction any number of times, frees each result with FreeMem, and ends with DestroyPosh.
 * Every message, including each record PowerShell writes to its error, warning, information,
 * progress, verbose or debug stream, goes to the trace callback together with the caller's opaque
 * handle. The handle is passed back unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Runtime.InteropServices;

namespace posh
{
    public class Posh
    {
        /// <summary>
        /// Severity levels passed to the trace callback, from 0 (most severe) to 5 (least). The
        /// stream handlers map error to 1, warning to 2, information to 3, progress and verbose to
        /// 4, and debug to 5.
        /// </summary>
        public const int TRC_FATAL   = 0;
        public const int TRC_ERROR   = 1;
        public const int TRC_WARNING = 2;
        public const int TRC_INFO    = 3;
        public const int TRC_HIGH    = 4;
        public const int TRC_LOW     = 5;

        private PowerShell PS;
        private string szModuleName;
        private string szMemoryModuleContent;
        /// <summary>
        /// These two flags tell CallPowerShellScript whether to load the in-memory module text or
        /// import the module file again on the next call. PowerShellInit sets both to true, so the
        /// first call loads whatever has been configured by then.
        /// </summary>
        private bool isMemoryModuleContentChanged;
        private bool isExtModuleChanged;
        private TRACECALLBACK fnTraceCallback;
        private IntPtr hCPPosh;

        /// <summary>
        /// Returns null instead of throwing when construction fails, so the native caller must
        /// check for null. The failure is reported at TRC_FATAL only if a callback was given.
        /// </summary>
        public static Posh CreatePosh(TRACECALLBACK TraceCallback, IntPtr hCPPosh)
        {
            Posh PoshInstance = null;

            try
            {
                if (TraceCallback != null)
                {
                    TraceCallback(hCPPosh, TRC_LOW, "Creating PowerShell instance");
                }

                PoshInstance = new Posh(TraceCallback, hCPPosh);

                if (TraceCallback != null)
                {
                    TraceCallback(hCPPosh, TRC_LOW, "PowerShell instance created");
                }
            }
            catch(Exception ex)
            {
                PoshInstance = null;
                if (TraceCallback != null)
                {
                    TraceCallback(hCPPosh, TRC_FATAL, "PowerShell instance creation failed with the exception: " + ex.ToString());
                }
            }

            return PoshInstance;
        }
        private Posh(TRACECALLBACK TraceCallback, IntPtr hCPPoshPtr)
        {
            szModuleName = null;
            szMemoryModuleContent = null;

            fnTraceCallback = TraceCallback;
            hCPPosh = hCPPoshPtr;

            PowerShellInit();
        }
        private void PowerShellInit()
        {
            PS = PowerShell.Create();

            PS.Streams.Error.DataAdded += this.Error_DataAdded;
            PS.Streams.Warning.DataAdded += this.Warning_DataAdded;
            PS.Streams.Information.DataAdded += this.Information_DataAdded;
            PS.Streams.Progress.DataAdded += this.Progress_DataAdded;
            PS.Streams.Verbose.DataAdded += this.Verbose_DataAdded;
            PS.Streams.Debug.DataAdded += this.Debug_DataAdded;

            isMemoryModuleContentChanged = true;
            isExtModuleChanged = true;
        }
        /// <summary>
        /// The sender is the stream's data collection and e.Index is the position of the newly
        /// added record. The handler reads that single record, so each record is traced once, as it
        /// arrives. The other five handlers follow the same pattern.
        /// </summary>
        private void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            PSDataCollection<ErrorRecord> myError = (PSDataCollection<ErrorRecord>)sender;
            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_ERROR, "Reported by PowerShell: " + myError[e.Index].ToString());
            }
        }
        private void Warning_DataAdded(object sender, DataAddedEventArgs e)
        {
            PSDataCollection<WarningRecord> myWarning = (PSDataCollection<WarningRecord>)sender;
            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_WARNING, "Warning: " + myWarning[e.Index].ToString());
            }
        }
        private void Information_DataAdded(object sender, DataAddedEventArgs e)
        {
            PSDataCollection<InformationRecord> myInfo = (PSDataCollection<InformationRecord>)sender;
            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_INFO, "Info: " + myInfo[e.Index].ToString());
            }
        }
        private void Progress_DataAdded(object sender, DataAddedEventArgs e)
        {
            PSDataCollection<ProgressRecord> myProgress = (PSDataCollection<ProgressRecord>)sender;
            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_HIGH, "Progress: " + myProgress[e.Index].ToString());
            }
        }
        private void Verbose_DataAdded(object sender, DataAddedEventArgs e)
        {
            PSDataCollection<VerboseRecord> myVerbose = (PSDataCollection<VerboseRecord>)sender;
            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_HIGH, "Verbose: " + myVerbose[e.Index].ToString());
            }
        }
        private void Debug_DataAdded(object sender, DataAddedEventArgs e)
        {
            PSDataCollection<DebugRecord> myDebug = (PSDataCollection<DebugRecord>)sender;
            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_LOW, "Debug: " + myDebug[e.Index].ToString());
            }
        }

        /// <summary>
        /// A null instance or a failing Dispose raises an exception that is caught here, so the
        /// caller gets its HRESULT instead of an exception crossing the native boundary.
        /// </summary>
        public static int DestroyPosh(Posh PoshInstance)
        {
            int RetVal = 0;

            try
            {
                PoshInstance.Dispose();
            }
            catch(Exception ex)
            {
                RetVal = Marshal.GetHRForException(ex);
            }

            return RetVal;
        }
        /// <summary>
        /// Only the session, strings and callback are dropped; hCPPosh is kept. After this,
        /// CallPoshFunction fails on the null session and returns an HRESULT without tracing,
        /// because the callback is gone.
        /// </summary>
        private void Dispose()
        {
            PS.Dispose();
            PS = null;

            szModuleName = null;
            szMemoryModuleContent = null;

            fnTraceCallback = null;
        }

        /// <summary>
        /// Sets the variable for the whole process, so it is visible to the hosted session and to
        /// every other instance in the process. Both strings are read as UTF-16. A null name
        /// pointer makes the name null; the set then throws, and the HRESULT is returned.
        /// </summary>
        public static int SetRuntimeEnvironmentVariable(Posh PoshInstance,IntPtr ptrUncName, IntPtr ptrUncValue)
        {
            int RetVal = 0;
            string szName = "";
            string szValue = "";

            try
            {
                szName = Marshal.PtrToStringUni(ptrUncName);
                szValue = Marshal.PtrToStringUni(ptrUncValue);

                System.Environment.SetEnvironmentVariable(szName, szValue);
            }
            catch (Exception ex)
            {
                if (PoshInstance.fnTraceCallback != null)
                {
                    // Because the name and value start as empty strings, the message shows empty
                    // text for any conversion that had not finished when the exception hit.
                    PoshInstance.fnTraceCallback(PoshInstance.hCPPosh, TRC_FATAL, "Failed to set environment variable (" + szName + "=" + szValue + ") " +  ex.ToString());
                }
                RetVal = Marshal.GetHRForException(ex);
            }

            return RetVal;
        }

        /// <summary>
        /// This is the release path for the result pointer from CallPoshFunction. That pointer is
        /// allocated with StringToCoTaskMemAnsi, so it must be freed with the matching CoTaskMem
        /// allocator.
        /// </summary>
        public static int FreeMem(IntPtr ptr)
        {
            int RetVal = 0;

            try
            {
                Marshal.FreeCoTaskMem(ptr);
            }
            catch (Exception ex)
            {
                RetVal = Marshal.GetHRForException(ex);
            }

            return RetVal;
        }

        public static int SetModuleName(Posh PoshInstance, IntPtr ptrModuleName)
        {
            int RetVal = 0;

            try
            {
                // The path is read as ANSI. A null pointer gives a null name, which stops later
                // calls from importing anything, even though the changed flag is still set.
                PoshInstance.szModuleName = Marshal.PtrToStringAnsi(ptrModuleName);
                PoshInstance.isExtModuleChanged = true;
            }
            catch (Exception ex)
            {
                if (PoshInstance.fnTraceCallback != null)
                {
                    PoshInstance.fnTraceCallback(PoshInstance.hCPPosh, TRC_FATAL, "Setting module name failed with the exception: " + ex.ToString());
                }
                RetVal = Marshal.GetHRForException(ex);
            }

            return RetVal;
        }

        /// <summary>
        /// SetMemoryModule and SetMemoryModuleUnc share one field and one flag, so whichever runs
        /// last decides the text. They differ only in reading ANSI versus UTF-16.
        /// </summary>
        public static int SetMemoryModule(Posh PoshInstance, IntPtr ptrModuleContent)
        {
            int RetVal = 0;

            try
            {
                PoshInstance.szMemoryModuleContent = Marshal.PtrToStringAnsi(ptrModuleContent);
                PoshInstance.isMemoryModuleContentChanged = true;
            }
            catch (Exception ex)
            {
                if (PoshInstance.fnTraceCallback != null)
                {
                    PoshInstance.fnTraceCallback(PoshInstance.hCPPosh, TRC_FATAL, "Setting memory module failed with the exception: " + ex.ToString());
                }
                RetVal = Marshal.GetHRForException(ex);
            }

            return RetVal;
        }

        public static int SetMemoryModuleUnc(Posh PoshInstance, IntPtr ptrModuleContent)
        {
            int RetVal = 0;

            try
            {
                PoshInstance.szMemoryModuleContent = Marshal.PtrToStringUni(ptrModuleContent);
                PoshInstance.isMemoryModuleContentChanged = true;
            }
            catch (Exception ex)
            {
                if (PoshInstance.fnTraceCallback != null)
                {
                    PoshInstance.fnTraceCallback(PoshInstance.hCPPosh, TRC_FATAL, "Setting memory module failed with the exception: " + ex.ToString());
                }
                RetVal = Marshal.GetHRForException(ex);
            }

            return RetVal;
        }

        public static int CallPoshFunction(Posh PoshInstance,IntPtr ptrFunctionName, IntPtr ptrArguments, ref IntPtr ptrResult)
        {
            int RetVal = 0;

            try
            {
                string szFunction = Marshal.PtrToStringUni(ptrFunctionName);
                string szResult = "";

                // The arguments are joined into the script as raw text, so the caller must quote
                // them as PowerShell syntax. For example, the name Get-Foo and the arguments -Path
                // 'C:\x' become "Get-Foo -Path 'C:\x'". A null argument pointer leaves just the
                // name and a trailing space.
                szFunction = szFunction + " " + Marshal.PtrToStringUni(ptrArguments);

                RetVal = PoshInstance.CallPowerShellScript(szFunction, out szResult);
                // The result is allocated whenever CallPowerShellScript returns, even when it
                // reports -1 or an HRESULT; in that case it may be an empty string. The caller
                // owns the pointer and must pass it to FreeMem. If an exception is thrown first,
                // ptrResult is left untouched.
                ptrResult = Marshal.StringToCoTaskMemAnsi(szResult);
            }
            catch (Exception ex)
            {
                if (PoshInstance.fnTraceCallback != null)
                {
                    PoshInstance.fnTraceCallback(PoshInstance.hCPPosh, TRC_FATAL, "PowerShell call failed with the exception: " + ex.ToString());
                }
                RetVal = Marshal.GetHRForException(ex);
            }

            return RetVal;
        }

        private int CallPowerShellScript(string szScript, out string szResult)
        {
            int RetVal = 0;

            szResult = "";

            // Commands and stream contents from the previous call would otherwise run again or be
            // traced again. The session state itself, such as functions and imported modules, is
            // kept.
            PS.Commands.Clear();
            PS.Streams.ClearStreams();

            // This comes first, so the call script is the last element of the pipeline and its
            // output is what Invoke returns.
            PS.AddScript("Set-ExecutionPolicy Bypass -Scope Process");

            // The session is kept between calls, so an imported module stays loaded. It is
            // imported again only after SetModuleName changes it, or after an Invoke that threw.
            // The path goes in as an argument, so it is not expanded or re-quoted as script text.
            if ((szModuleName != null) && (isExtModuleChanged == true))
            {
                PS.AddScript("Import-Module $args[0]").AddArgument(szModuleName);
            }

            if ((szMemoryModuleContent != null) && (isMemoryModuleContentChanged == true))
            {
                // The module text runs as script in the session, so the functions it defines stay
                // available to later calls until the text changes.
                PS.AddScript(szMemoryModuleContent);
            }

            PS.AddScript(szScript);

            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_INFO, "Executing PowerShell call: " + szScript);
            }

            Collection<PSObject> PSOutput;

            try
            {
                PSOutput = PS.Invoke();

                // Cleared only once Invoke has run, so after an Invoke that throws (a parse error,
                // say) the next call loads the module and the memory module again.
                isExtModuleChanged = false;
                isMemoryModuleContentChanged = false;
            }
            catch(Exception e)
            {
                Console.WriteLine("Exception" + e.ToString());

                if (fnTraceCallback != null)
                {
                    fnTraceCallback(hCPPosh, TRC_FATAL, "PowerShell call failed with the exception: " + e.ToString());
                }

                RetVal = Marshal.GetHRForException(e);

                PSOutput = null;
            }

            if (fnTraceCallback != null)
            {
                fnTraceCallback(hCPPosh, TRC_INFO, "Finished: " + szScript);
            }

            // PSOutput is null only when Invoke threw. An empty collection skips the loop, so
            // RetVal stays 0 and the result stays empty.
            if (PSOutput != null)
            {
                bool bFalseFound = false;
                bool bTrueFound = false;

                RetVal = 0;

                foreach (PSObject outputItem in PSOutput)
                {
                    if (outputItem != null)
                    {
                        // An item counts as false when it equals false and its text is not "0"; it
                        // counts as true when it equals true. For example, output $false then
                        // "done" gives -1, while $false then $true gives 0.
                        if (outputItem.Equals(false))
                        {
                            if (!(outputItem.ToString()).Equals("0"))
                            {
                                bFalseFound = true;
                            }
                        }
                        else if (outputItem.Equals(true))
                        {
                            bTrueFound = true;
                        }

                        if (fnTraceCallback != null)
                        {
                            fnTraceCallback(hCPPosh, TRC_HIGH, "PowerShell results: " + outputItem.ToString());
                        }

                        // Each non-null item becomes one line. For example, outputs 1 and "a" give
                        // "1\na\n". Null items are skipped entirely.
                        szResult = szResult + outputItem.ToString() + "\n";
                    }
                }

                if (bFalseFound && !bTrueFound)
                {
                    RetVal = -1;

                    if (fnTraceCallback != null)
                    {
                        fnTraceCallback(hCPPosh, TRC_WARNING, "PowerShell execution result is set to false");
                    }
                }
            }
            else
            {
                // This branch follows a thrown Invoke, which keeps its HRESULT. The branch maps
                // the status to -1 only if that HRESULT came back as 0, so a failure is never
                // reported as success.
                if (RetVal == 0)
                {
                    if (fnTraceCallback != null)
                    {
                        fnTraceCallback(hCPPosh, TRC_WARNING, "No any results are returned by PowerShell call");
                    }

                    RetVal = -1;
                }
            }

            return RetVal;
        }

        /// <summary>
        /// iSeverity is one of the TRC_ constants. The callback runs on whatever thread raises the
        /// trace, including the stream handlers during Invoke.
        /// </summary>
        public delegate void TRACECALLBACK(IntPtr hCPPosh, int iSeverity, string szMessage);
    }
}
