/*
 * Checks SOLNOTECAnalog's held-press repeat, its ramping and its static conversions. Every value
 * onAnalog reports is recorded in heard under a lock, because the tests read the list while values
 * may still arrive.
 */
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

public class AnalogTests
{
    readonly List<ushort> heard = new List<ushort>();

    SOLNOTECAnalog Analog()
    {
        // Short timers of 50 and 20 let the repeats under test happen within the waits and sleeps
        // below.
        var analog = new SOLNOTECAnalog { startTimer = 50, incrementTimer = 20 };
        analog.onAnalog += v => { lock (heard) heard.Add(v); };
        return analog;
    }

    [Fact]
    public void HeldPressRepeatsUntilReleasedOrAtTheLimit()
    {
        var analog = Analog();
        analog.Raise(true);
        Assert.Equal(1, analog.uShortValue);
        Assert.True(Help.Until(() => analog.uShortValue >= 6));
        analog.Raise(false);
        var held = analog.uShortValue;
        Thread.Sleep(150);
        Assert.Equal(held, analog.uShortValue);
        // The last reported value must equal the held one, so releasing the press stops the
        // repeats with no trailing update.
        lock (heard) Assert.Equal(held, heard[heard.Count - 1]);

        analog.Lower(true);
        Assert.True(Help.Until(() => analog.uShortValue == analog.Min));
        Thread.Sleep(100);
        Assert.Equal(0, analog.uShortValue);
    }

    [Fact]
    public void RampStopsAtItsTarget()
    {
        var analog = Analog();
        analog.Ramp(30);
        Assert.True(Help.Until(() => analog.uShortValue == 30));
        Thread.Sleep(400);
        Assert.Equal(30, analog.uShortValue);
        analog.Ramp(25);
        Assert.True(Help.Until(() => analog.uShortValue == 25));
        Thread.Sleep(400);
        Assert.Equal(25, analog.uShortValue);
        // Going from 30 down to 25 must report every step, one at a time: 29, 28, 27, 26, 25.
        lock (heard) Assert.Equal(new ushort[] { 29, 28, 27, 26, 25 }, heard.GetRange(heard.Count - 5, 5));
    }

    [Fact]
    public void ConversionsFollowTheirConstants()
    {
        Assert.Equal(0x8084, SOLNOTECAnalog.ToCrestron(50));
        // 120 is expected to clamp to the same value as 100 percent.
        Assert.Equal(SOLNOTECAnalog.Crestron100Percent, SOLNOTECAnalog.ToCrestron(120));
        Assert.Equal(37, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.ToCrestron(37)));
        Assert.Equal(100, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.Crestron100Percent));
        // 5 lies halfway through 0 to 10, so it maps to 50, halfway through 0 to 100.
        Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
        // The input range 3 to 3 is empty, and the result is expected to be the output minimum, 7.
        Assert.Equal(7, SOLNOTECAnalog.Scale(5, 3, 3, 7, 9));
        var analog = Analog();
        Assert.Equal(100, analog.IncrementCrestron(100));
        Assert.Equal(0, analog.DecrementCrestron(0));
        analog.updateAnalog(42);
        Assert.Equal(new ushort[] { 42 }, heard);
    }
}
