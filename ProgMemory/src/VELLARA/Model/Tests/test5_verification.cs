/*
 * Verifies flash content against norrorio2306test.bin, read from the application's base directory,
 * by wrapping the shared device and running Verify synchronously.
 */
using ProgMemory.VELLARA.Model.Hardware;
using ProgMemory.VELLARA.Model.IC;
using System;
using System.IO;

namespace ProgMemory.VELLARA.Model.Tests;

public class test5_verification : BaseTest
{
    private readonly IProgress<int> _progress;

    public test5_verification(Ft232DeviceModel device, IProgress<int> progress)
        : base(device)
    {
        _progress = progress;
    }

    public override bool testBody()
    {
        byte[] content = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "norrorio2306test.bin"));

        _NORRORIO2306FI c = new _NORRORIO2306FI(new ProgrammatorNORRORIO2306(device));
        // Blocks the test's worker thread until Verify finishes, passing the progress sink and the
        // token that Break cancels.
        var res = c.Verify(content, _progress, cts.Token).GetAwaiter().GetResult();
        return res;
    }
}
