/*
 * Runs Scheduler against Source, a minimal licensed data source whose LicenseState is set by the
 * test and whose Connect counts its calls. Around builds a schedule in which every day has the
 * same window, placed relative to the current time. The tests check that a source inside its
 * window gets connected, that refused, blocked or out-of-window sources are disconnected, and that
 * a failed source inside its window is connected again. Each case builds its own source and
 * scheduler, and all schedulers are disposed at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class J39_SchedulerTests
    {
        /// <summary>The smallest licensed data source a plug-in author would hand the Scheduler.</summary>
        private sealed class Source : ConnectableHelper, IDataSource, ILicensedDataSource
        {
            /// <summary>
            /// Incremented by the scheduler's calls and read by the test, so it is declared
            /// volatile and updated with Interlocked.
            /// </summary>
            public volatile int Connects;
            public LicenseState LicenseState { get; set; } = LicenseState.Valid;

            /// <summary>
            /// Moves through Connecting to Synchronized within a single call.
            /// </summary>
            public override void Connect()
            {
                Interlocked.Increment(ref Connects);
                ConnectionState = DSConnectionState.Connecting;
                ConnectionState = DSConnectionState.Synchronized;
            }

            /// <summary>
            /// Disconnecting only sets the state.
            /// </summary>
            protected override void DoDisconnect() => ConnectionState = DSConnectionState.Disconnected;

            public string Name => "J39";
            public string VisualName => "J39";
            public string BaseDataFolder => null;
            public bool IsDemo => true;
            /// <summary>
            /// The remaining members exist to satisfy the interfaces and return null, false or
            /// fixed values.
            /// </summary>
            public object Settings { get; set; }
            public event SettingsChangedHandler SettingsChanged { add { } remove { } }
            public bool IsFeatureSupported(DataSourceFeatures feature) => false;
            public ISecurityData GetSecurityData(IDataSourceSecurity security) => null;
            public IDataSourceSecurity GetSecurityById(string id) => null;
            public IEnumerable<IDataSourceSecurity> GetSecurities(string filter, ActiveType activeType, string placeId, NewSecuritiesInfo newInfos = null, bool exactMatch = false) => null;
            public IEnumerable<DateTime> GetExpirations(IDataSourceSecurity baseSecurity) => null;
            public IEnumerable<DateTime> GetExpirations(string placeId = null, ActiveType activeType = ActiveType.Futures) => null;
            public IEnumerable<IDataSourceTradePlace> GetTradePlaces(bool onlyAllowedTrade) => null;
            public IDataSourceTradePlace GetTradePlaceById(string id) => null;
            public ActiveType GetSupportActiveTypes() => ActiveType.All;
            public DateTime ExpiredDate => DateTime.MinValue;
            public string Key { get; set; }
            public KeyBindingType KeyBindingType => KeyBindingType.BindToUser;
            /// <summary>
            /// Returns the preset state whatever key is given.
            /// </summary>
            public LicenseState CheckKey(string key) => LicenseState;
            public event LicensedDataChangedHandler LicensedDataChanged { add { } remove { } }
        }

        /// <summary>Every day enabled with the same window, from startHours to stopHours from now (wrapping midnight).</summary>
        private static WeekSchedule Around(double startHours, double stopHours)
        {
            // Adding 24 hours keeps negative offsets positive before the remainder of a day is
            // taken; for example, at 01:00 an offset of -2 gives 23:00 and +2 gives 03:00, an
            // overnight window.
            var now = DateTime.Now - DateTime.Today;
            var ws = new WeekSchedule(false);
            foreach (var day in ws.Days)
            {
                day.IsEnabled = true;
                day.Start = TimeSpan.FromTicks((now + TimeSpan.FromHours(24 + startHours)).Ticks % TimeSpan.TicksPerDay);
                day.Stop = TimeSpan.FromTicks((now + TimeSpan.FromHours(24 + stopHours)).Ticks % TimeSpan.TicksPerDay);
            }
            ws.IsEnabled = true;
            return ws;
        }

        [Fact]
        public void J39_Start_ConnectsASourceInsideItsWindow()
        {
            var source = new Source();
            using var scheduler = new Scheduler(source) { Schedule = Around(-2, 2) };

            scheduler.Start();

            Assert.True(Wait.Until(() => source.IsReady, 8000));
            // The scheduler connected exactly once.
            Assert.Equal(1, source.Connects);
            Assert.True(scheduler.IsStarted);
        }

        [Fact]
        public void J39_Ticks_KeepRefusedBlockedAndOutOfWindowSourcesOff_AndRetryAFailedOne()
        {
            // Each of these states is expected to end Disconnected even inside the window.
            var refused = new[] { LicenseState.InvalidDate, LicenseState.InvalidLogin, LicenseState.Idle, LicenseState.Undefined, LicenseState.Intruder, LicenseState.LoggedOut };
            // Three more cases: a valid source whose window opens 2 hours from now, a valid source
            // inside its window but blocked, and a failed source inside its window that is
            // expected to come back to Ready.
            var cases = new List<(LicenseState State, DSConnectionState From, WeekSchedule Schedule, bool Block, DSConnectionState To)>(
                refused.Select(s => (s, DSConnectionState.Ready, Around(-2, 2), false, DSConnectionState.Disconnected)))
            {
                (LicenseState.Valid, DSConnectionState.Ready, Around(2, 4), false, DSConnectionState.Disconnected),
                (LicenseState.Valid, DSConnectionState.Ready, Around(-2, 2), true, DSConnectionState.Disconnected),
                (LicenseState.Valid, DSConnectionState.Failed, Around(-2, 2), false, DSConnectionState.Ready),
            };
            var sources = new List<Source>();
            var schedulers = new List<Scheduler>();
            try
            {
                foreach (var c in cases)
                {
                    // The starting state is set directly, as though the source were already
                    // connected or had failed.
                    var source = new Source { LicenseState = c.State, ConnectionState = c.From };
                    var scheduler = new Scheduler(source) { Schedule = c.Schedule };
                    sources.Add(source);
                    schedulers.Add(scheduler);
                    scheduler.Start();
                    if (c.Block)
                    {
                        // Block disconnects the source at once and switches its schedule off.
                        scheduler.Block();
                        Assert.False(source.IsConnected);
                        Assert.False(c.Schedule.IsEnabled);
                        // Connected again by hand, with the schedule switched back on: Block still holds.
                        source.ConnectionState = DSConnectionState.Ready;
                        c.Schedule.IsEnabled = true;
                    }
                }

                // Polls until every source has reached its expected state; on timeout, the message
                // lists each source's licence and connection state.
                Assert.True(Wait.Until(() => sources.Select((s, i) => s.ConnectionState == cases[i].To).All(ok => ok), 8000),
                    string.Join(", ", sources.Select(s => s.LicenseState + ":" + s.ConnectionState)));
                // Only the failed source was connected, once; the others started in Ready and were
                // never connected by the scheduler.
                Assert.Equal(cases.Select(c => c.To == DSConnectionState.Ready ? 1 : 0), sources.Select(s => s.Connects));
            }
            finally
            {
                // Schedulers are disposed in finally, so they stop even when an assertion fails.
                schedulers.ForEach(s => s.Dispose());
            }
        }
    }
}
