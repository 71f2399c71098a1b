/*
 * Exercises the Posh entry points the way a native host would, and each test creates its own
 * instance whose trace callback appends to Traces. Strings go in as HGlobal pointers that the
 * helpers free afterwards. The tests check status codes, the result text and the recorded traces.
 * Results come back with one newline-terminated line per output item. Success gives status 0,
 * while failures are expected to give a nonzero status plus a TRC_FATAL trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using posh;
using Xunit;

namespace posh.Tests
{
    /// <summary>
    /// Drives the public static calls as the native caller does, with unmanaged strings.
    /// </summary>
    public class PoshTests
    {
        /// <summary>
        /// Arbitrary handle value; tests compare it with the first element of each recorded trace
        /// to show it is passed back unchanged.
        /// </summary>
        private readonly IntPtr hCPPosh = new IntPtr(7);
        /// <summary>
        /// Filled by the callback from Create in call order; tests clear it when only later traces
        /// matter.
        /// </summary>
        private readonly List<(IntPtr hCPPosh, int iSeverity, string szMessage)> Traces = new List<(IntPtr, int, string)>();

        private Posh Create()
        {
            return Posh.CreatePosh((hCPPosh, iSeverity, szMessage) => Traces.Add((hCPPosh, iSeverity, szMessage)), hCPPosh);
        }

        /// <summary>
        /// Returns the status and the result read as ANSI. FreeMem must return 0 for whatever
        /// pointer comes back, including after failed calls on a destroyed instance.
        /// </summary>
        private int Call(Posh PoshInstance, string szFunction, string szArguments, out string szResult)
        {
            IntPtr ptrFunctionName = Marshal.StringToHGlobalUni(szFunction);
            IntPtr ptrArguments = Marshal.StringToHGlobalUni(szArguments);
            IntPtr ptrResult = IntPtr.Zero;

            int RetVal = Posh.CallPoshFunction(PoshInstance, ptrFunctionName, ptrArguments, ref ptrResult);
            szResult = Marshal.PtrToStringAnsi(ptrResult);
            Assert.Equal(0, Posh.FreeMem(ptrResult));

            Marshal.FreeHGlobal(ptrFunctionName);
            Marshal.FreeHGlobal(ptrArguments);
            return RetVal;
        }

        private int SetEnvironmentVariable(Posh PoshInstance, string szName, string szValue)
        {
            IntPtr ptrUncName = Marshal.StringToHGlobalUni(szName);
            IntPtr ptrUncValue = Marshal.StringToHGlobalUni(szValue);

            int RetVal = Posh.SetRuntimeEnvironmentVariable(PoshInstance, ptrUncName, ptrUncValue);

            Marshal.FreeHGlobal(ptrUncName);
            Marshal.FreeHGlobal(ptrUncValue);
            return RetVal;
        }

        /// <summary>
        /// Takes ownership of ptrText. The caller allocates it inline with the encoding that
        /// matches the chosen setter (ANSI or Unicode), and this method frees it once the setter
        /// returns.
        /// </summary>
        private static int SetModule(Func<Posh, IntPtr, int> fnSetter, Posh PoshInstance, IntPtr ptrText)
        {
            int RetVal = fnSetter(PoshInstance, ptrText);
            Marshal.FreeHGlobal(ptrText);
            return RetVal;
        }

        [Fact]
        public void CreatePoshTracesToTheCallbackWithTheHandle()
        {
            Assert.NotNull(Create());

            // Creation alone should produce exactly these two TRC_LOW traces, in this order, both
            // carrying the handle.
            Assert.Equal(new[] { (hCPPosh, Posh.TRC_LOW, "Creating PowerShell instance"), (hCPPosh, Posh.TRC_LOW, "PowerShell instance created") }, Traces);
        }

        [Fact]
        public void MemoryModulesFromBothSettersAreCalled()
        {
            Posh PoshInstance = Create();
            string szResult;

            Assert.Equal(0, SetModule(Posh.SetMemoryModule, PoshInstance, Marshal.StringToHGlobalAnsi("function Add-Two($a, $b) { $a + $b }")));
            Assert.Equal(0, Call(PoshInstance, "Add-Two", "2 3", out szResult));
            // Each output item ends with a newline, so adding 2 and 3 comes back as 5 followed by
            // one newline.
            Assert.Equal("5\n", szResult);

            // The Unc setter takes UTF-16 text; the function's two string outputs come back as two
            // lines.
            Assert.Equal(0, SetModule(Posh.SetMemoryModuleUnc, PoshInstance, Marshal.StringToHGlobalUni("function Get-Letters { \"a\", \"b\" }")));
            Assert.Equal(0, Call(PoshInstance, "Get-Letters", "", out szResult));
            Assert.Equal("a\nb\n", szResult);
        }

        [Fact]
        public void SetModuleNameImportsTheModule()
        {
            Posh PoshInstance = Create();
            // A GUID in the name keeps repeated or parallel runs from sharing one file.
            string szModuleName = Path.Combine(Path.GetTempPath(), "PoshTest" + Guid.NewGuid().ToString("N") + ".psm1");
            File.WriteAllText(szModuleName, "function Get-Square($n) { $n * $n }");
            string szResult;

            Assert.Equal(0, SetModule(Posh.SetModuleName, PoshInstance, Marshal.StringToHGlobalAnsi(szModuleName)));
            Assert.Equal(0, Call(PoshInstance, "Get-Square", "4", out szResult));
            Assert.Equal("16\n", szResult);

            File.Delete(szModuleName);
        }

        [Fact]
        public void SetRuntimeEnvironmentVariableIsSeenByTheSession()
        {
            Posh PoshInstance = Create();
            string szResult;

            Assert.Equal(0, SetEnvironmentVariable(PoshInstance, "POSH_TEST_VARIABLE", "seen"));
            Assert.Equal(0, Call(PoshInstance, "Write-Output", "$env:POSH_TEST_VARIABLE", out szResult));
            Assert.Equal("seen\n", szResult);
        }

        [Fact]
        public void StreamsAreTracedAtTheirSeverities()
        {
            Posh PoshInstance = Create();
            string szResult;

            // The verbose and debug preferences are raised to Continue inside the function so
            // PowerShell emits those streams at all.
            SetModule(Posh.SetMemoryModuleUnc, PoshInstance, Marshal.StringToHGlobalUni(
                "function Write-Streams { $VerbosePreference = 'Continue'; $DebugPreference = 'Continue'; " +
                "Write-Warning 'w1'; Write-Error 'e1'; Write-Information 'i1'; Write-Progress -Activity 'p1'; Write-Verbose 'v1'; Write-Debug 'd1' }"));
            Call(PoshInstance, "Write-Streams", "", out szResult);

            Assert.Contains((hCPPosh, Posh.TRC_WARNING, "Warning: w1"), Traces);
            Assert.Contains((hCPPosh, Posh.TRC_ERROR, "Reported by PowerShell: e1"), Traces);
            Assert.Contains((hCPPosh, Posh.TRC_INFO, "Info: i1"), Traces);
            // Progress text is matched loosely, checking only its prefix and activity name.
            // Verbose shares TRC_HIGH with progress, and debug goes to TRC_LOW.
            Assert.Contains(Traces, Trace => Trace.iSeverity == Posh.TRC_HIGH && Trace.szMessage.StartsWith("Progress: ") && Trace.szMessage.Contains("p1"));
            Assert.Contains((hCPPosh, Posh.TRC_HIGH, "Verbose: v1"), Traces);
            Assert.Contains((hCPPosh, Posh.TRC_LOW, "Debug: d1"), Traces);
        }

        [Fact]
        public void DestroyPoshEndsTheInstanceAndItsTraces()
        {
            Posh PoshInstance = Create();
            string szResult;

            Assert.Equal(0, Posh.DestroyPosh(PoshInstance));
            // Clearing after destroy lets the empty check below show that the call on the
            // destroyed instance traces nothing.
            Traces.Clear();

            Assert.NotEqual(0, Call(PoshInstance, "Write-Output", "1", out szResult));
            Assert.Empty(Traces);
        }

        [Fact]
        public void StatusIsFalseOnlyWhenSomeOutputIsFalseAndNoneIsTrue()
        {
            Posh PoshInstance = Create();
            string szResult;

            // $false with $true gives 0, $false with the integer 0 gives -1, and a lone 0 gives 0
            // with the text 0. So only a Boolean $false counts as failure, and any $true overrides
            // it.
            Assert.Equal(0, Call(PoshInstance, "Write-Output", "$false,$true", out szResult));
            Assert.Equal(-1, Call(PoshInstance, "Write-Output", "$false,0", out szResult));
            Assert.Equal(0, Call(PoshInstance, "Write-Output", "0", out szResult));
            Assert.Equal("0\n", szResult);
        }

        [Fact]
        public void FailuresGiveAnHResultAndAFatalTrace()
        {
            Posh PoshInstance = Create();
            string szResult;

            // throw is called as a function, so its message must reach a TRC_FATAL trace alongside
            // the nonzero status.
            Assert.NotEqual(0, Call(PoshInstance, "throw", "'broken'", out szResult));
            Assert.Contains(Traces, Trace => Trace.iSeverity == Posh.TRC_FATAL && Trace.szMessage.Contains("broken"));

            Traces.Clear();
            // An empty variable name is the failing input here, and the trace must start with the
            // fixed failure text.
            Assert.NotEqual(0, SetEnvironmentVariable(PoshInstance, "", "value"));
            Assert.Contains(Traces, Trace => Trace.iSeverity == Posh.TRC_FATAL && Trace.szMessage.StartsWith("Failed to set environment variable"));
        }

        [Fact]
        public void MemoryModuleRunsAgainOnlyAfterItIsSet()
        {
            Posh PoshInstance = Create();
            string szModuleContent = "$global:iCount = 0; function Get-Count { $global:iCount++; $global:iCount }";
            string szResult;

            // The module body resets the counter, so two calls count 1 then 2 without rerunning
            // it, and setting the same text again starts over at 1.
            SetModule(Posh.SetMemoryModuleUnc, PoshInstance, Marshal.StringToHGlobalUni(szModuleContent));
            Call(PoshInstance, "Get-Count", "", out szResult);
            Call(PoshInstance, "Get-Count", "", out szResult);
            Assert.Equal("2\n", szResult);

            SetModule(Posh.SetMemoryModuleUnc, PoshInstance, Marshal.StringToHGlobalUni(szModuleContent));
            Call(PoshInstance, "Get-Count", "", out szResult);
            Assert.Equal("1\n", szResult);
        }
    }
}
