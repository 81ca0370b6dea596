/*
 * Tests ConnectableHelper's state rules through a minimal subclass. When a ready link is lost,
 * ConnectionLost is raised. Reconnecting goes through Connecting while GetLostConnectionState
 * still reports the loss, and reaching a ready state raises ConnectionRestored. A Disconnect after
 * a loss forgets it, so no restore event follows. Theories sort states into connected and
 * disconnected and check the rules of CheckReadyForConnectInternal. A second class, in the Global
 * collection so it never runs alongside that collection's other tests, checks which reported
 * server times ServerTimeHelper accepts.
 */
using System;
using System.Collections.Generic;
using BraneTro.DataSource;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J42_ConnectionStateTests
    {
        /// <summary>The smallest connectable a plug-in author derives from ConnectableHelper.</summary>
        private sealed class Link : ConnectableHelper
        {
            /// <summary>
            /// Records lost and restored events in the order they were raised.
            /// </summary>
            public readonly List<string> Events = new List<string>();
            public Link()
            {
                ConnectionLost += (s, e) => Events.Add("lost");
                ConnectionRestored += (s, e) => Events.Add("restored");
            }
            /// <summary>
            /// Connect only moves to Connecting; each test drives later states by assigning
            /// ConnectionState.
            /// </summary>
            public override void Connect() => ConnectionState = DSConnectionState.Connecting;
            protected override void DoDisconnect() => ConnectionState = DSConnectionState.Disconnected;
            public Credentials Settings;
            public override ReadyForConnectState CheckReadyForConnect(bool forScheduler) => CheckReadyForConnectInternal(forScheduler, Settings);
        }

        private sealed class Credentials : IConnectableSettings
        {
            public string Login { get; set; }
            public string Password { get; set; }
            public bool AskLoginPassword { get; set; }
            public bool SavePassword { get; set; }
        }

        [Fact]
        public void J42_LostLink_ReconnectsThroughConnecting_AndReportsLostThenRestored()
        {
            var link = new Link();
            link.Connect();
            link.ConnectionState = DSConnectionState.Synchronizing;
            link.ConnectionState = DSConnectionState.Synchronized;
            Assert.True(link.IsReady);

            link.ConnectionState = DSConnectionState.ConnectionLost;
            Assert.False(link.IsConnected);
            Assert.True(link.IsLostConnection);
            link.Connect();
            // Although Connect has moved the state to Connecting, the remembered loss is still
            // reported.
            Assert.Equal(DSConnectionState.ConnectionLost, link.GetLostConnectionState());
            link.ConnectionState = DSConnectionState.Synchronized;

            // Exactly one of each event, lost before restored.
            Assert.Equal(new[] { "lost", "restored" }, link.Events);
            Assert.False(link.IsLostConnection);
        }

        [Fact]
        public void J42_DisconnectAfterALoss_ForgetsIt()
        {
            // The constructor runs before the initializer, so both handlers are attached before
            // Ready is set.
            var link = new Link { ConnectionState = DSConnectionState.Ready };
            link.ConnectionState = DSConnectionState.Lost;

            link.Disconnect();
            // Disconnect has cleared the remembered loss, so only the current state is reported.
            Assert.Equal(DSConnectionState.Connecting, link.GetLostConnectionState());
            link.Connect();
            link.ConnectionState = DSConnectionState.Ready;

            // No "restored" event follows, because the loss was forgotten when the link was
            // disconnected.
            Assert.Equal(new[] { "lost" }, link.Events);
        }

        /// <summary>
        /// Each case starts from Authenticating so that the state under test is reached from a
        /// connected link. Authenticating through Disconnecting count as connected; Disconnected,
        /// Connecting, Lost and Failed do not. IsDisconnectedState is the opposite in every case.
        /// </summary>
        [Theory]
        [InlineData(DSConnectionState.Disconnected, false)]
        [InlineData(DSConnectionState.Connecting, false)]
        [InlineData(DSConnectionState.Lost, false)]
        [InlineData(DSConnectionState.Failed, false)]
        [InlineData(DSConnectionState.Authenticating, true)]
        [InlineData(DSConnectionState.Synchronizing, true)]
        [InlineData(DSConnectionState.Synchronized, true)]
        [InlineData(DSConnectionState.Disconnecting, true)]
        public void J42_IsConnected_CountsTheStatesWhereALinkIsUp(DSConnectionState state, bool connected)
        {
            var link = new Link { ConnectionState = DSConnectionState.Authenticating };
            link.ConnectionState = state;

            Assert.Equal(connected, link.IsConnected);
            Assert.Equal(!connected, link.IsDisconnectedState);
        }
        /// <summary>
        /// An empty login, or a missing password even when the password is to be saved, gives
        /// NoLogin. Outside the scheduler, asking for a login is fine. The scheduler refuses a link
        /// that asks for a login, and it requires a saved password; with that saved password and no
        /// asking, the answer is Yes.
        /// </summary>
        [Theory]
        [InlineData("", "p", false, true, false, ReadyForConnectState.NoLogin)]
        [InlineData("u", null, false, true, true, ReadyForConnectState.NoLogin)]
        [InlineData("u", "p", true, false, false, ReadyForConnectState.Yes)]
        [InlineData("u", "p", true, true, true, ReadyForConnectState.SchedulerCanNotConnectToAskingLoginPassword)]
        [InlineData("u", "p", false, false, true, ReadyForConnectState.SchedulerRequeresSavePassword)]
        [InlineData("u", "p", false, true, true, ReadyForConnectState.Yes)]
        public void J42_CheckReadyForConnect_WantsALogin_AndForTheSchedulerASavedPassword(string login, string password, bool ask, bool save, bool forScheduler, ReadyForConnectState expected)
        {
            var link = new Link { Settings = new Credentials { Login = login, Password = password, AskLoginPassword = ask, SavePassword = save } };

            Assert.Equal(expected, link.CheckReadyForConnect(forScheduler));
        }
    }

    [Collection("Global")]
    public class J42_ServerTimeTests
    {
        /// <summary>
        /// Allows 0.3 seconds of drift either way between expected and actual times.
        /// </summary>
        private static void Near(DateTime expected, DateTime actual) =>
            Assert.InRange((actual - expected).TotalSeconds, -0.3, 0.3);

        [Fact]
        public void J42_ServerTime_StartsAtMoscowTime_ThenFollowsTheServer()
        {
            var helper = new ServerTimeHelper();
            // Server time is MinValue until Initialize is called.
            Assert.Equal(DateTime.MinValue, helper.ServerTime);

            helper.Initialize();
            Near(TimeZoneInfo.ConvertTime(DateTime.Now, DateTimeUtils.MoscowTimeZone), helper.ServerTime);
            Assert.True(helper.IsServerTimeWasAproximated);
            Near(helper.ServerTime, ServerTimeHelper.GetMoscowTime());

            var server = helper.ServerTime.AddSeconds(30);
            helper.UpdateServerTime(server);
            // An accepted update leaves server time 100 ms past the reported value and clears the
            // approximated flag.
            Near(server.AddMilliseconds(100), helper.ServerTime);
            Assert.False(helper.IsServerTimeWasAproximated);

            // A second report within ten seconds is not looked at.
            helper.UpdateServerTime(helper.ServerTime.AddSeconds(30));
            Near(server.AddMilliseconds(100), helper.ServerTime);
        }

        /// <summary>
        /// Backward moves are rejected at 1.5 seconds and at 200 seconds but taken at 5 seconds, so
        /// the accepted range lies between two seconds and a bound somewhere above 5 seconds.
        /// </summary>
        [Theory]
        [InlineData(-1.5, false)]
        [InlineData(-5, true)]
        [InlineData(-200, false)]
        public void J42_UpdateServerTime_TakesBackwardMovesOnlyBetweenTwoSecondsAndTheBound(double seconds, bool applied)
        {
            var helper = new ServerTimeHelper();
            helper.Initialize();
            var before = helper.ServerTime;
            var server = before.AddSeconds(seconds);

            helper.UpdateServerTime(server);

            Near(applied ? server.AddMilliseconds(100) : before, helper.ServerTime);
        }

        [Theory]
        [InlineData(-3600, true, false)]
        [InlineData(-3600, false, true)]
        [InlineData(7200, true, true)]
        [InlineData(2 * 86400, true, false)]
        public void J42_UpdateServerTimeNoCheck_MovesBackOnlyWhenAsked_AndRejectsMoreThanADay(double seconds, bool checkOld, bool applied)
        {
            var helper = new ServerTimeHelper();
            var now = DateTimeUtils.Now;
            // A zero difference aligns server time with local time before the update.
            helper.UpdateServerTimeDiff(TimeSpan.Zero);
            var server = now.AddSeconds(seconds);

            // A one-hour step back is rejected when checkOld is true and taken when it is false.
            // Two hours ahead is taken, while two days ahead is rejected.
            helper.UpdateServerTimeNoCheck(server, checkOld);

            Near(applied ? server.AddMilliseconds(100) : now, helper.ServerTime);
        }
    }
}
