/*
 * Exercises SOLNOTECDebugSwitch, which turns debugging on from three sources: its constructor's
 * third argument, the alsoOn callback, or a flag file named after the driver assembly in
 * SOLNOTECLicensePaths.cDebug. It reports each change through onChanged, and exceptions from
 * alsoOn go to onException. The tests collect changes in a blocking queue and wait for them with a
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using SOLNOTEC.License;
using Xunit;

public class DebugSwitchTests
{
    // A driver assembly of its own, so that its flag file in the debug folder is this test's alone.
    private static Assembly NewDriver()
    {
        // Run access keeps the assembly in memory only; the Guid's N format gives 32 hex digits
        // without dashes.
        return AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("DebugDriver" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Run);
    }

    /// <summary>
    /// Fails instead of hanging: a five-second timeout and a different value both give false.
    /// </summary>
    private static bool Next(BlockingCollection<bool> changes, bool expected)
    {
        return changes.TryTake(out var value, TimeSpan.FromSeconds(5)) && value == expected;
    }

    [Fact]
    public void AlsoOnTurnsDebuggingOnAndTellsOnChanged()
    {
        var changes = new BlockingCollection<bool>();
        var console = new StringWriter();
        var before = Console.Out;
        // The switch's announcement is read from the console, so a writer is swapped in here and
        // the old one is restored in the finally block.
        Console.SetOut(console);
        try
        {
            using (var debug = new SOLNOTECDebugSwitch(NewDriver(), "mod", false) { alsoOn = () => true, onChanged = changes.Add })
            {
                // Before Start, alsoOn returning true has not yet taken effect.
                Assert.False(debug.isOn);
                debug.Start();
                Assert.True(Next(changes, true));
                Assert.True(debug.isOn);
            }
        }
        finally
        {
            Console.SetOut(before);
        }
        Assert.Contains("mod: [unknown version] debugging ON", console.ToString());
    }

    [Fact]
    public void FlagFileTurnsDebuggingOnAndItsRemovalOff()
    {
        var driver = NewDriver();
        string flag = Path.Combine(SOLNOTECLicensePaths.cDebug, driver.GetName().Name);
        Directory.CreateDirectory(SOLNOTECLicensePaths.cDebug);
        // The file is empty, yet its presence turns debugging on.
        File.WriteAllText(flag, "");
        var changes = new BlockingCollection<bool>();
        try
        {
            using (var debug = new SOLNOTECDebugSwitch(driver, "mod", false) { onChanged = changes.Add })
            {
                debug.Start();
                Assert.True(Next(changes, true));
                File.Delete(flag);
                Assert.True(Next(changes, false));
                Assert.False(debug.isOn);
            }
        }
        finally
        {
            // Runs even when an assertion fails; File.Delete does not throw when the file is
            // already gone.
            File.Delete(flag);
        }
    }

    [Fact]
    public void OnAtStartStaysOnWhenAlsoOnFails()
    {
        var changes = new BlockingCollection<bool>();
        var errors = new BlockingCollection<Exception>();
        using (var debug = new SOLNOTECDebugSwitch(NewDriver(), "mod", true)
        {
            alsoOn = () => throw new InvalidOperationException(), onChanged = changes.Add, onException = (where, ex) => errors.Add(ex)
        })
        {
            Assert.True(debug.isOn);
            debug.Start();
            // The throw from alsoOn reaches onException once, and the state set at construction is
            // kept with no onChanged call.
            Assert.IsType<InvalidOperationException>(Assert.Single(errors));
            Assert.True(debug.isOn);
            Assert.Empty(changes);
        }
    }
}
