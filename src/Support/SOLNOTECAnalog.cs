/*
 * Holds a ushort value within Min and Max. A held raise or lower press moves it one unit at a
 * time, and Ramp moves it toward a target on a timer; subscribers to onAnalog are told of each
 * change. volumeLock guards the value, the timer and the counters. Each stopTimer bumps
 * _volumeRun, so a timer callback from an earlier press or ramp sees a different run and does
 * nothing. setValue bumps lastUpdated, and notifyChanged delivers whenever it differs from
 * lastRun, outside the lock, with one thread delivering at a time. Static helpers convert
 * percentages to the 16-bit range and rescale values.
 */
using System;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.Support
{
    public delegate void SOLNOTECAnalogChanged(ushort value);

    public class SOLNOTECAnalog : IDisposable
    {
        #region ++++++++++ Enum and Events ++++++++++
        public Action<string, Exception> onException;
        #endregion
        #region ++++++++++ Constants ++++++++++
        public const ushort Crestron0Percent = 0x0000;
        public const ushort Crestron1Percent = 0x0292;
        public const ushort Crestron99Percent = 0xFE76;
        public const ushort Crestron100Percent = 0xFFff;
        #endregion
        #region ++++++++++ Variables ++++++++++
        private readonly object volumeLock = new object();
        private SOLNOTECAnalogChanged onAnalogChanged;

        private ushort _Low;
        private ushort _High;
        private ushort _Increment;
        private ushort _Start;
        private ushort _aVal;

        private Timer _aTimer;
        /// <summary>
        /// Generation counter for timers; a callback acts only while the run it captured is still
        /// current.
        /// </summary>
        private int _volumeRun;
        /// <summary>
        /// lastUpdated counts stores, and lastRun is the count last delivered; they differ while a
        /// change is pending.
        /// </summary>
        private int lastRun, lastUpdated;
        /// <summary>
        /// 0 or 1, set with Interlocked, so only one thread runs the delivery loop.
        /// </summary>
        private int isUpdating;
        #endregion
        /// <summary>
        /// Timer values are milliseconds: the first repeat comes after 250 ms and later ones every
        /// 100 ms.
        /// </summary>
        public SOLNOTECAnalog()
        {
            Min            = 0;
            Max            = 100;
            incrementTimer = 100;
            startTimer     = 250;
        }
        #region ++++++++++ Events ++++++++++
        /// <summary>
        /// Adds and removes subscribers without a lock: if another thread swapped the delegate
        /// between the read and the CompareExchange, the loop retries with the fresh value.
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog
        {
            add
            {
                SOLNOTECAnalogChanged prev, current;
                do
                {
                    prev = onAnalogChanged;
                    current = (SOLNOTECAnalogChanged)System.Delegate.Combine(prev, value);
                } while (System.Threading.Interlocked.CompareExchange(ref onAnalogChanged, current, prev) != prev);
            }
            remove
            {
                SOLNOTECAnalogChanged prev, current;
                do
                {
                    prev = onAnalogChanged;
                    current = (SOLNOTECAnalogChanged)System.Delegate.Remove(prev, value);
                } while (System.Threading.Interlocked.CompareExchange(ref onAnalogChanged, current, prev) != prev);
            }
        }
        #endregion
        #region ++++++++++ Public ++++++++++
        public ushort Min { get { return _Low; } set            { _Low    = value; } }
        public ushort Max { get { return _High; } set           { _High   = value; } }
        public ushort incrementTimer { get { return _Increment; } set { _Increment = value; } }
        public ushort startTimer { get { return _Start; } set   { _Start  = value; } }
        /// <summary>
        /// The setter stores directly, without setValue, so it neither bumps the change counter nor
        /// notifies.
        /// </summary>
        public ushort uShortValue
        {
            get { lock (volumeLock) { return _aVal; } }
            set { lock (volumeLock) { _aVal = value; } }
        }
        #endregion
        #region ++++++++++ Override ++++++++++
        public override string ToString() { return $"{base.ToString()}; Values: {uShortValue}"; }
        #endregion
        #region ++++++++++ Volume Handling ++++++++++
        /// <summary>
        /// Releasing the press stops any running timer, including a ramp's.
        /// </summary>
        public void Raise(bool press)
        {
            if (press) startStepping(true);
            else Stop();
        }
        public void Lower(bool press)
        {
            if (press) startStepping(false);
            else Stop();
        }
        /// <summary>
        /// The value is stored as given, without clamping to Min or Max.
        /// </summary>
        public void updateAnalog(ushort analog)
        {
            lock (volumeLock) { setValue(analog); }
            notifyChanged();
        }
        public void Stop()          { lock (volumeLock) { stopTimer(); } }
        public void Dispose()       { Stop(); }
        /// <summary>
        /// The interval is 2000 ms divided by the distance, so a ramp takes about 2 s. From 0 to
        /// 100 the interval is 20 ms, so ticks become 150 ms with skip = Math.Round(7.5)+1 = 9
        /// units each, about 12 ticks. From 0 to 10 it is 200 ms per unit.
        /// </summary>
        public void Ramp(ushort target)
        {
            bool unchanged = false;
            lock (volumeLock)
            {
                stopTimer();

                double interval;
                ushort value = _aVal;

                if (target == value)
                {
                    setValue(target);
                    unchanged = true;
                }
                else
                {
                    interval = (2000d / Math.Abs(target - value));

                    int skip = 1;
                    if (interval < 150)
                    {
                        skip = (int)Math.Round(150 / interval) + 1;
                        interval = 150;
                    }

                    bool raise = (target > value);
                    int run = _volumeRun;

                    _aTimer = new Timer(interval) { AutoReset = true };
                    _aTimer.Elapsed += (o, e) =>
                        {
                            lock (volumeLock)
                            {
                                // stopTimer inside the loop bumps _volumeRun, so the run check
                                // ends the remaining steps of this tick.
                                for (int i = 0; i < skip && run == _volumeRun; i++)
                                {
                                    // Stops at the target or the limit; a newer ramp or press has
                                    // bumped the run counter and ends this one. Steps are 1 unit.
                                    if (step(raise) == false || _aVal == target) stopTimer();
                                }
                            }
                            // Runs outside the lock, so handlers never execute while volumeLock is
                            // held.
                            notifyChanged();
                        };
                    _aTimer.Start();
                }
            }
            // An equal target still bumps the change counter, so subscribers are notified even
            // though the value did not move.
            if (unchanged) notifyChanged();
        }
        public static ushort ToCrestron(int percentage)
        {
            if (percentage <= 0) return Crestron0Percent;
            if (percentage >= 100) return Crestron100Percent;

            // Each percent is 0x0292 units; 50 gives 0x8084. 100 and above map to full scale.
            return (ushort)(percentage * Crestron1Percent);
        }
        public static ushort FromCrestron(ushort percentage)
        {
            if (percentage == Crestron100Percent) return 100;
            // Rounds to the nearest percent: 0x8084 gives 50.0 + 0.5, which truncates to 50.
            return (ushort)(percentage / (float)Crestron1Percent + 0.5f);
        }
        /// <summary>
        /// Linear mapping with truncation toward zero: 5 in 0..10 to 0..100 gives 50. Inputs
        /// outside the range extrapolate rather than clamp.
        /// </summary>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            if (inHigh == inLow) return outLow;
            return (short)((((value - inLow) / (float)(inHigh - inLow)) * (outHigh - outLow)) + outLow);
        }
        /// <summary>
        /// These return the neighbouring value bounded by Max or Min and leave the stored value
        /// untouched.
        /// </summary>
        public ushort IncrementCrestron(ushort percentage)
        {
            if (percentage < Max) percentage++;
            return percentage;
        }
        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min) percentage--;
            return percentage;
        }
        /// <summary>
        /// Steps once at once. A timer is armed only if room remains, and it restarts itself
        /// through the captured local, because _aTimer may already be replaced.
        /// </summary>
        private void startStepping(bool raise)
        {
            lock (volumeLock)
            {
                stopTimer();
                if (step(raise))
                {
                    int run = _volumeRun;
                    // A zero delay is raised to 1 ms; after startTimer, a held press steps again
                    // every incrementTimer until released or at the limit.
                    var timer = _aTimer = new Timer(Math.Max(startTimer, (ushort)1)) { AutoReset = false };
                    _aTimer.Elapsed += (o, e) =>
                        {
                            lock (volumeLock)
                            {
                                if (run != _volumeRun) return;
                                if (step(raise)) { timer.Interval = Math.Max(incrementTimer, (ushort)1); timer.Start(); }
                            }
                            notifyChanged();
                        };
                    _aTimer.Start();
                }
            }
            notifyChanged();
        }
        /// <summary>
        /// Returns true while another step is possible: with Max 100, raising 99 gives 100 and
        /// false. A value above Max is set to Max when raised.
        /// </summary>
        private bool step(bool raise)
        {
            ushort value = _aVal;
            ushort newVal;
            if (raise)  newVal = (value < Max) ? (ushort)(value + 1) : Max;
            else    newVal = (value > Min) ? (ushort)(value - 1) : Min;

            setValue(newVal);

            return (raise) ? newVal < Max : newVal > Min;
        }
        private void setValue(ushort value)
        {
            _aVal = value;
            lastUpdated++;
        }
        private void stopTimer()
        {
            // Bumped even when no timer exists, so any callback already in flight becomes stale.
            _volumeRun++;
            if (_aTimer != null)
            {
                _aTimer.Stop();
                _aTimer.Dispose();
                _aTimer = null;
            }
        }
        /// <summary>
        /// Late callers return at once, and the delivering loop picks up their change. Only the
        /// newest value is sent, so intermediate values can be skipped. After the flag is released
        /// the counters are checked again, so a change made just before release is still delivered.
        /// </summary>
        private void notifyChanged()
        {
            while (true)
            {
                if (Interlocked.CompareExchange(ref isUpdating, 1, 0) != 0) return;
                try
                {
                    while (true)
                    {
                        ushort newValue;
                        lock (volumeLock)
                        {
                            if (lastUpdated == lastRun) break;
                            lastRun = lastUpdated;
                            newValue = _aVal;
                        }
                        try { onAnalogChanged?.Invoke(newValue); }
                        catch (Exception ex) { onException?.Invoke("UPDATE GOOD", ex); }
                    }
                }
                finally { Volatile.Write(ref isUpdating, 0); }
                lock (volumeLock) { if (lastUpdated == lastRun) break; }
            }
        }
        #endregion
    }
}
